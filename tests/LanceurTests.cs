/*
 * Integration tests that run the built net48 executable under mono, as a user would, and check
 * only the files and log it leaves behind. Each test instance copies the executable into its own
 * temporary folder and points HOME, XDG_DATA_HOME and TMPDIR inside it. The first test checks the
 * installed page, the mono registry command for the atelier-maj scheme and the arguments given to
 * a fake Edge script. The update tests start a local HttpListener and pass its address through
 * ATELIER_MAJ_ADRESSE. They then read atelier-maj.log and compare the executable's bytes with the
 * build output.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Xunit;

// Lance AtelierMiseEnPage.exe avec mono, comme un utilisateur, dans un dossier temporaire
// (HOME, XDG_DATA_HOME et TMPDIR compris) et en mode silencieux.
public class LanceurTests
{
    // tests/bin/<configuration>/net10.0/ -> src/bin/<configuration>/net48/
    static readonly string Construit = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../src/bin", Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')))!,
        "net48/AtelierMiseEnPage.exe"));

    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh folder and its own
    /// copy of the executable.
    /// </summary>
    readonly string dossier = Directory.CreateTempSubdirectory("atelier-").FullName;
    string Exe => Path.Combine(dossier, "AtelierMiseEnPage.exe");

    /// <summary>
    /// The launcher works on this copy, so Construit stays untouched and serves as the reference
    /// bytes in the update tests.
    /// </summary>
    public LanceurTests() => File.Copy(Construit, Exe);

    // Lance l'exe et rend la trace atelier-maj.log ; adresse null : ATELIER_MAJ_ADRESSE absente.
    string Lancer(string? adresse, params string[] arguments)
    {
        var infos = new ProcessStartInfo("mono") { UseShellExecute = false };
        infos.ArgumentList.Add(Exe);
        foreach (string a in arguments) infos.ArgumentList.Add(a);
        foreach (string nom in new[] { "HOME", "XDG_DATA_HOME", "TMPDIR" })
            infos.Environment[nom] = Directory.CreateDirectory(Path.Combine(dossier, nom)).FullName;
        infos.Environment["MONO_IOMAP"] = "all";
        infos.Environment["ATELIER_MAJ_SILENCIEUX"] = "1";
        // The child inherits the runner's environment, so a value set outside the tests would
        // otherwise reach the launcher when adresse is null.
        infos.Environment.Remove("ATELIER_MAJ_ADRESSE");
        if (adresse != null) infos.Environment["ATELIER_MAJ_ADRESSE"] = adresse;
        using (var p = Process.Start(infos)!)
            Assert.True(p.WaitForExit(60000), "le lanceur ne s'est pas terminé");
        string trace = Path.Combine(dossier, "TMPDIR", "atelier-maj.log");
        // Returns an empty string when there is no log, so Assert.Contains fails with its own
        // message rather than a file exception.
        return File.Exists(trace) ? File.ReadAllText(trace) : "";
    }

    [Fact]
    public void OuvreLAtelier()
    {
        // This leftover must be deleted by a normal launch, as the last assertion checks.
        File.WriteAllText(Exe + ".ancien", "ancienne version");
        string edge = Path.Combine(dossier, "XDG_DATA_HOME/Microsoft/Edge/Application/msedge.exe");
        string recu = Path.Combine(dossier, "arguments");
        Directory.CreateDirectory(Path.GetDirectoryName(edge)!);
        // The script writes one argument per line to a .tmp file and then renames it, so the
        // polling loop below never reads a half-written list.
        File.WriteAllText(edge, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{recu}.tmp' && mv '{recu}.tmp' '{recu}'\n");
        File.SetUnixFileMode(edge, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        Lancer(null);

        string page = Path.Combine(dossier, "XDG_DATA_HOME/AtelierMiseEnPage/app/index.html");
        Assert.Contains("href=\"atelier-maj:", File.ReadAllText(page));
        var commande = XDocument.Load(Path.Combine(dossier,
            "HOME/.mono/registry/CurrentUser/software/classes/atelier-maj/shell/open/command/values.xml"));
        Assert.Equal("\"" + Exe + "\" \"%1\"", commande.Root!.Element("value")!.Value);
        // The browser may start after the launcher exits, so this waits up to 100 × 100 ms, which
        // is 10 seconds.
        for (int i = 0; i < 100 && !File.Exists(recu); i++) Thread.Sleep(100);
        string[] args = File.ReadAllLines(recu);
        Assert.Contains("--app=" + new Uri(page).AbsoluteUri, args);
        Assert.Contains(args, a => a.StartsWith("--user-data-dir=") && a.EndsWith("profil"));
        Assert.False(File.Exists(Exe + ".ancien"));
    }

    static int PortLibre()
    {
        // Port 0 lets the system choose a free port, and the listener is stopped so that Servir
        // can bind it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    const string Local = "http://127.0.0.1:{0}/version.json";

    // Serveur de mise à jour d'essai sur 127.0.0.1 : version.json, puis le nouvel exe.
    static HttpListener Servir(int port, string version, string url, string empreinte, byte[] exe)
    {
        byte[] json = Encoding.UTF8.GetBytes(
            $"{{\"version\":\"{version}\",\"url\":\"{url}\",\"sha256\":\"{empreinte}\",\"notes\":\"\"}}");
        var serveur = new HttpListener();
        serveur.Prefixes.Add($"http://127.0.0.1:{port}/");
        serveur.Start();
        Task.Run(() =>
        {
            while (true)
            {
                var c = serveur.GetContext();
                // Every path other than /version.json gets the executable bytes, so the relative
                // url "AtelierMiseEnPage.exe" is served from this same server.
                c.Response.OutputStream.Write(c.Request.Url!.AbsolutePath == "/version.json" ? json : exe);
                c.Response.Close();
            }
        });
        return serveur;
    }

    /// <summary>
    /// Appending "1.3.0" makes the served file differ from the build output and gives it its own
    /// SHA-256.
    /// </summary>
    static readonly byte[] NouvelExe = File.ReadAllBytes(Construit).Concat(Encoding.UTF8.GetBytes("1.3.0")).ToArray();
    static string Empreinte(byte[] octets) => Convert.ToHexString(SHA256.HashData(octets)).ToLowerInvariant();

    [Fact]
    public void InstalleLaNouvelleVersion()
    {
        int port = PortLibre();
        using var serveur = Servir(port, "1.3.0", "AtelierMiseEnPage.exe", Empreinte(NouvelExe), NouvelExe);

        // The atelier-maj:go argument imitates a click on the page link that the registry command
        // forwards as %1.
        string trace = Lancer(string.Format(Local, port), "atelier-maj:go");

        Assert.Contains("La version 1.3.0 est installée", trace);
        Assert.Equal(NouvelExe, File.ReadAllBytes(Exe));
        // The replaced version is kept as .ancien, and the temporary .nouveau file must be gone.
        Assert.Equal(File.ReadAllBytes(Construit), File.ReadAllBytes(Exe + ".ancien"));
        Assert.False(File.Exists(Exe + ".nouveau"));
    }

    // Sans version, aucun serveur n'écoute sur le port.
    [Theory]
    [InlineData(Local, "1.2.0", "AtelierMiseEnPage.exe", true, "Vous avez déjà la dernière version (1.2.0).")]
    [InlineData(Local, "2", "AtelierMiseEnPage.exe", true, "le fichier de version est incomplet.")]
    [InlineData(Local, "1.3.0", "http://maj.example/AtelierMiseEnPage.exe", true, "le téléchargement doit se faire en https.")]
    [InlineData(Local, "1.3.0", "AtelierMiseEnPage.exe", false, "le fichier téléchargé est abîmé.")]
    [InlineData(Local, null, null, true, "Impossible de joindre le serveur de mise à jour.")]
    [InlineData("", null, null, true, "n'a pas d'adresse de mise à jour.")]
    public void RefuseLaMiseAJour(string adresse, string? version, string? url, bool bonneEmpreinte, string attendu)
    {
        int port = PortLibre();
        // With no version, no server starts and the connection fails. With a bad hash, a one-byte
        // array is hashed, so the hash never matches the served bytes.
        using var serveur = version == null ? null : Servir(port, version, url!,
            Empreinte(bonneEmpreinte ? NouvelExe : new byte[1]), NouvelExe);

        string trace = Lancer(string.Format(adresse, port), "atelier-maj:go");

        Assert.Contains(attendu, trace);
        // In every refusal case, the executable keeps the bytes of the build output.
        Assert.Equal(File.ReadAllBytes(Construit), File.ReadAllBytes(Exe));
        Assert.False(File.Exists(Exe + ".nouveau"));
    }
}
