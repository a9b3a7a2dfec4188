// Stand-in for the fingerprint reader (the station's DP4500 on USB) and its helper program
// Devices/Fingerprint/OblaRo.Fingerprint.exe, as the kiosk's FingerprintReaderProcess runs it: `probe` or `identify`,
// one JSON line on stdin, progress lines on stdout, the answer last. The reader is the folder named by
// OBLARO_DEVICE_STUBS; a finger laid on it is fingerprint.txt there, the finger's template bytes in base64, which
// the reader takes (removes) when it reads it. identify answers the id of the candidate whose template is that
// finger's, or null.
using System.Text.Json;

var folder = Environment.GetEnvironmentVariable("OBLARO_DEVICE_STUBS");
var request = Console.ReadLine();
if (args is ["probe"])
{
    Console.WriteLine(JsonSerializer.Serialize(folder is null
        ? new { Passed = false, Message = "No fingerprint reader is connected." }
        : new { Passed = true, Message = "Fingerprint reader ready." }));
    return 0;
}
if (args is not ["identify"] || folder is null) return 2;
var candidates = JsonSerializer.Deserialize<Candidate[]>(request!)!;
var finger = Path.Combine(folder, "fingerprint.txt");
Console.WriteLine("Reader ready. Place your finger on the reader.");
Console.WriteLine("Waiting for a finger…");
// As a reader does, it waits for a finger until the kiosk ends the read.
while (!File.Exists(finger) || File.ReadAllText(finger).Trim().Length == 0) Thread.Sleep(100);
var template = Convert.FromBase64String(File.ReadAllText(finger).Trim());
File.Delete(finger);
Console.WriteLine($"Finger read. Comparing with {candidates.Length} registered fingerprints…");
Console.WriteLine(JsonSerializer.Serialize(candidates.FirstOrDefault(x => x.Template.AsSpan().SequenceEqual(template))?.EmployeeId));
return 0;

record Candidate(int EmployeeId, byte[] Template);
