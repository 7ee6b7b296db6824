using Altevio;
using A = Altevio.Altevio;

// Signs one file the way a caller would: embedded where its format allows, else a detached
// .altevio sidecar; then verifies it offline, online, timestamps it and verifies it again.
// Usage: Example FILE [KEY.pem]. Without a key file it uses the test key that the DNS stand-in
// publishes; the TSA's URL and test root come from ALTEVIO_TSA_URL and ALTEVIO_TSA_ROOT.
const string Domain = "signed.example", Selector = "key";

if (args.Length is < 1 or > 2) {
    Console.Error.WriteLine("usage: Example FILE [KEY.pem]");
    return 2;
}
var keyFile = args.Length == 2 ? args[1] : Path.Combine(RepoRoot(), "stubs", "dns", "test-key.pem");
var key = A.LoadPrivateKey(File.ReadAllBytes(keyFile));
var path = args[0];
var name = Path.GetFileName(path);

var signed = A.SignFile(File.ReadAllBytes(path), Domain, Selector, key, filename: name);
var embedded = signed.Mode == "embedded";
// The timestamp goes where the record is: into the signed file or into the sidecar.
var target = embedded ? signed.File : signed.Sidecar;
var targetName = embedded ? Path.GetFileNameWithoutExtension(name) + ".signed" + Path.GetExtension(name) : name + ".altevio";
var targetPath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, targetName);
File.WriteAllBytes(targetPath, target);
Console.WriteLine($"Signed {name}: {signed.Mode}{(embedded ? " (" + signed.Format + ")" : "")}, wrote {targetPath}");

byte[] File1() => embedded ? target : signed.File;
byte[]? Sidecar() => embedded ? null : target;

foreach (var r in A.VerifyOffline(File1(), Sidecar(), name))
    Console.WriteLine($"Offline: {(r.Valid ? "valid" : "invalid")}: {r.Reason}");
Print("Online", A.Verify(File1(), Sidecar(), name));

var roots = A.LoadTsaRoots(File.ReadAllText(Setting("ALTEVIO_TSA_ROOT")));
var request = A.TimestampRequest(target, filename: targetName);
var response = A.FetchTimestamp(Setting("ALTEVIO_TSA_URL"), request);
target = A.TimestampAttach(target, request, response, roots, filename: targetName);
File.WriteAllBytes(targetPath, target);
Console.WriteLine($"Timestamped {targetPath}");
Print("Online with timestamp", A.Verify(File1(), Sidecar(), name, tsaRoots: roots));
return 0;

static void Print(string what, Report report) {
    foreach (var r in report.Records) {
        Console.WriteLine($"{what}: {r.Status}: {r.Reason}");
        if (r.TimeEvidence is { } t)
            Console.WriteLine($"  time: {t.Status}" + (t.TrustedTime is { } at ? $", {DateTimeOffset.FromUnixTimeSeconds(at):u} by {t.Authority}" : ""));
    }
    Console.WriteLine($"{what}: {(A.IsVerified(report) ? "verified" : "not verified")}");
}

static string Setting(string name) =>
    Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set; run through stubs/start.sh");

static string RepoRoot() {
    for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        if (File.Exists(Path.Combine(dir.FullName, "Altevio.slnx"))) return dir.FullName;
    throw new InvalidOperationException("Altevio.slnx not found above " + AppContext.BaseDirectory);
}
