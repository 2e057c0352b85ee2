/*
 * Program: picks a store from its one argument and, for the hardware-id store only, initializes it
 * before writing. It then loads the entries into a LicensePool that keeps its seat state in a file
 * under the temp folder. It prints each entry, the result of each seat request and the free seats
 * left of types 1 and 2.
 */
using System;
using System.IO;
using LicenseUtilities;
using LicenseWrapper;

// Usage: Example hw|sdx|usb
// Writes two license entries to the chosen store, builds a pool from them and requests seats.
ILicenseWrapper store = args.Length != 1 ? null : args[0] switch
{
    "hw" => new HWLicenseImpl(),
    "sdx" => new SecureDongleXLicenseImpl(),
    "usb" => new GenericStorageDeviceImpl(),
    _ => null
};
// Any argument count other than one, or an unknown store name, leaves store null.
if (store == null)
{
    Console.Error.WriteLine("usage: Example hw|sdx|usb");
    return 1;
}
if (store is HWLicenseImpl)
{
    store.InitializeDongle();
}
store.AddLicenseEntries(new[]
{
    new LicenseEntry { LicenseTypeId = 1, NumberOfSeats = 2, ExpirationDate = DateTime.Today.AddYears(1) },
    new LicenseEntry { LicenseTypeId = 2, NumberOfSeats = 1, ExpirationDate = DateTime.Today.AddDays(-1) }
});

var pool = new LicensePool(store, Path.Combine(Path.GetTempPath(), "license-state"));
pool.InitLicensePool();
foreach (var entry in pool.LicenseEntryList)
{
    Console.WriteLine($"entry {entry.EntryInd}: type {entry.LicenseTypeId}, {entry.NumberOfSeats} seats, expires {entry.ExpirationDate:d}");
}
// The pool tests expect this sequence, run on the same entries, to give GRANTED, GRANTED, DENIED,
// GRANTED and EXPIRED. Alice's second request is granted without using up a third type 1 seat.
foreach (var (user, type) in new[] { ("alice", 1), ("bob", 1), ("carol", 1), ("alice", 1), ("dave", 2) })
{
    Console.WriteLine($"{user} asks for type {type}: {pool.RequestLicense(user, (ushort)type)}");
}
Console.WriteLine($"free seats: type 1: {pool.NumAvailableLicensesForType(1)}, type 2: {pool.NumAvailableLicensesForType(2)}");
return 0;
