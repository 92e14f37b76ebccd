using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

// ============================================================
//  Atelier Mise en Page — lanceur Windows
// ============================================================
//  Ce petit programme ouvre l'atelier : il affiche la page de
//  l'atelier en mode application dans le navigateur déjà
//  installé sur l'ordinateur (Edge ou Chrome).
//
//  Il emporte avec lui la dernière version de l'atelier et la
//  copie dans  %LOCALAPPDATA%\AtelierMiseEnPage\app\ au démarrage.
// ============================================================

static class Program
{
    const string Titre = "Atelier Mise en Page";
    const string Protocole = "atelier-maj"; // lien atelier-maj: — voir MettreAJour
    static readonly bool Silencieux =
        Environment.GetEnvironmentVariable("ATELIER_MAJ_SILENCIEUX") == "1";

    [STAThread]
    static void Main(string[] args)
    {
        // A link click passes the whole URI, such as "atelier-maj:go", as the first argument; the
        // prefix match ignores case and the rest of the URI is not used. The update path skips the
        // page copy and the browser launch.
        if (args.Length > 0 && args[0].StartsWith(Protocole + ":",
                StringComparison.OrdinalIgnoreCase))
        {
            MettreAJour();
            return;
        }
        try
        {
            // Cleanup comes before anything else so a leftover from the last update is removed on
            // the first normal start after it.
            NettoyerAncienneVersion();
            EnregistrerProtocole();

            // 1. Copie la version embarquée de l'atelier dans le dossier de l'utilisateur.
            string dossier = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AtelierMiseEnPage");
            string dossierApp = Path.Combine(dossier, "app");
            Directory.CreateDirectory(dossierApp);
            string chemin = Path.Combine(dossierApp, "index.html");
            // The file is rewritten on every start, so the user's copy always matches the page
            // embedded in this exe. The resource name must be exactly "index.html".
            using (Stream source = Assembly.GetExecutingAssembly()
                       .GetManifestResourceStream("index.html"))
            using (FileStream sortie = File.Create(chemin))
                source.CopyTo(sortie);

            // 2. L'atelier s'ouvre dans un navigateur en mode "application"
            //    (fenêtre sans barre d'adresse ni onglets).
            string adresse = new Uri(chemin).AbsoluteUri;
            string navigateur = FindBrowser();
            if (navigateur == null) // ne devrait pas arriver (Edge est livré avec Windows)
            {
                // Without Edge or Chrome, the file URI opens with the default handler, as a normal
                // page rather than an app window.
                Process.Start(adresse);
                return;
            }
            // Profil propre à l'atelier : la fenêtre est isolée (indépendante
            // de vos onglets habituels) et on la retrouve facilement.
            string profil = Path.Combine(dossier, "profil");
            // A separate --user-data-dir gives the window its own browser process and profile;
            // with the user's normal profile, --app could be handed to a browser already running.
            var infos = new ProcessStartInfo(navigateur,
                "--app=\"" + adresse + "\" --user-data-dir=\"" + profil +
                "\" --no-first-run --no-default-browser-check --window-size=1440,900");
            // UseShellExecute is false because the browser path is a real executable started
            // directly with its arguments.
            infos.UseShellExecute = false;
            Process.Start(infos);
        }
        catch (Exception ex)
        {
            Message("L'Atelier Mise en Page n'a pas pu démarrer :\n\n" + ex.Message,
                MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Edge is searched first, then Chrome, each in both Program Files folders and then the
    /// per-user LocalApplicationData install; the first file that exists wins, and null means
    /// neither was found.
    /// </summary>
    static string FindBrowser()
    {
        string x86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] candidats =
        {
            Path.Combine(x86, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(pf, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(local, @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(pf, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(x86, @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(local, @"Google\Chrome\Application\chrome.exe")
        };
        foreach (string c in candidats)
            if (File.Exists(c)) return c;
        return null;
    }

    // =================================================================
    //  MISE À JOUR — lancée par le lien atelier-maj:. Elle télécharge
    //  la nouvelle AtelierMiseEnPage.exe, vérifie son empreinte SHA-256
    //  puis remplace celle-ci, laissée de côté (« .ancien »).
    //
    //  Une confirmation est demandée avant l'installation, puis l'atelier
    //  se rouvre dans une nouvelle fenêtre.
    //
    //  ATELIER_MAJ_SILENCIEUX=1 remplace les boîtes de dialogue par une
    //  trace dans %TEMP%\atelier-maj.log, pour les tests sans écran.
    // =================================================================
    static void MettreAJour()
    {
        string pageVersion = Config.AdresseMiseAJour;
        if (string.IsNullOrEmpty(pageVersion))
        {
            Message("Cette copie de l'Atelier Mise en Page n'a pas d'adresse de mise à jour." +
                    "\n\nDemandez la dernière version à la personne qui vous l'a envoyée.",
                MessageBoxIcon.Information);
            return;
        }
        string nouveau = CeFichier + ".nouveau";
        try
        {
            // The flag is added with |= so protocols already enabled stay enabled while TLS 1.2 is
            // allowed for the https downloads.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var adresse = new Uri(pageVersion);
            Dictionary<string, object> v;
            using (var web = new WebClient())
            {
                web.Encoding = Encoding.UTF8;
                // no-cache asks caches along the way to revalidate, so a freshly published version
                // file is seen at once.
                web.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                v = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                    web.DownloadString(adresse));
            }
            string derniere = Lire(v, "version");
            Version apres;
            // Version.TryParse needs at least major.minor, so a version of "2" alone is treated as
            // an incomplete file.
            if (!Version.TryParse(derniere, out apres) ||
                string.IsNullOrEmpty(Lire(v, "url")) ||
                string.IsNullOrEmpty(Lire(v, "sha256")))
                throw new InvalidDataException("le fichier de version est incomplet.");

            // An equal version counts as up to date, so only a strictly newer one is offered: for
            // example 1.2.0 against 1.2.0 stops here, while 1.2.1 continues.
            if (apres <= new Version(Config.Version))
            {
                Message("Vous avez déjà la dernière version (" + Config.Version + ").",
                    MessageBoxIcon.Information);
                return;
            }
            // Lire returns "" for a missing or null key, never null, so notes.Length is safe and
            // empty notes drop the "Nouveautés" section.
            string notes = Lire(v, "notes");
            // In silent mode no confirmation is asked and the update installs directly.
            if (!Silencieux)
            {
                string question = "Une nouvelle version est disponible : " + derniere +
                                  " (vous avez la " + Config.Version + ").\n\n" +
                                  (notes.Length > 0 ? "Nouveautés :\n" + notes + "\n\n" : "") +
                                  "Voulez-vous l'installer maintenant ? Vos publications sont conservées.";
                if (MessageBox.Show(question, Titre,
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }
            // A relative url in the version file is resolved against the version file's address,
            // so "AtelierMiseEnPage.exe" becomes a path next to version.json.
            var source = new Uri(adresse, Lire(v, "url"));
            // Plain http is refused except for a loopback host, which keeps local test servers
            // usable.
            if (source.Scheme != Uri.UriSchemeHttps && !source.IsLoopback)
                throw new InvalidDataException("le téléchargement doit se faire en https.");
            using (var web = new WebClient())
                web.DownloadFile(source, nouveau);
            string empreinte = Lire(v, "sha256");
            // The hash is compared as uppercase hex without dashes, ignoring case, so the version
            // file may give it in either case. Only after this match does the downloaded file
            // replace the program.
            if (empreinte.Length == 0 || !string.Equals(
                    Empreinte(nouveau), empreinte, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    "le fichier téléchargé est abîmé. Réessayez plus tard.");

            string ancien = CeFichier + ".ancien";
            if (File.Exists(ancien)) File.Delete(ancien);
            // The running exe cannot be overwritten but can be renamed, so it moves aside to
            // .ancien; the next normal start deletes it in NettoyerAncienneVersion. The previous
            // .ancien is removed first because File.Move fails if the target exists.
            File.Move(CeFichier, ancien); // .exe verrouillé pendant l'exécution : on le renomme
            // If this move fails, the program goes back under its name before the error is shown;
            // the finally block then deletes the downloaded file.
            try { File.Move(nouveau, CeFichier); }
            catch { File.Move(ancien, CeFichier); throw; }
            Message("La version " + derniere + " est installée.\n\n" +
                    "L'Atelier s'ouvre dans une nouvelle fenêtre : vous pouvez fermer l'ancienne.",
                MessageBoxIcon.Information);
            // The new copy is started only when a user is present; silent test runs leave the exe
            // replaced but do not relaunch it.
            if (!Silencieux) Process.Start(CeFichier);
        }
        catch (UnauthorizedAccessException)
        {
            Message("Impossible de remplacer le programme dans ce dossier." +
                    "\n\nDéplacez AtelierMiseEnPage.exe dans un dossier à vous (Bureau, " +
                    "Documents…), relancez-le, puis réessayez.", MessageBoxIcon.Warning);
        }
        catch (WebException err)
        {
            Message("Impossible de joindre le serveur de mise à jour. Vérifiez votre " +
                    "connexion Internet.\n\n(" + err.Message + ")", MessageBoxIcon.Warning);
        }
        catch (Exception err)
        {
            Message("La mise à jour n'a pas pu se faire : " + err.Message,
                MessageBoxIcon.Warning);
        }
        finally
        {
            // The finally block runs on every path, including a declined prompt or a bad hash, so
            // a partial or rejected .nouveau never stays behind; a delete error is ignored so it
            // cannot hide the message already shown.
            try { if (File.Exists(nouveau)) File.Delete(nouveau); } catch { }
        }
    }

    static string CeFichier
    {
        get { return Application.ExecutablePath; }
    }

    // Register this exe as the URL handler for atelier-maj: so that the
    // in-page link can launch an update. Idempotent —
    // writes the same values each run; failure is silent (no admin needed,
    // HKCU only, and an update prompt is a convenience, not required).
    static void EnregistrerProtocole()
    {
        try
        {
            // Keys under HKCU\Software\Classes register the scheme for this user only, so no
            // administrator rights are needed.
            string cle = @"Software\Classes\" + Protocole;
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(cle))
            {
                k.SetValue("", "URL:Atelier Mise en Page (mise à jour)");
                k.SetValue("URL Protocol", "");
                using (RegistryKey ic = k.CreateSubKey("DefaultIcon"))
                    ic.SetValue("", "\"" + CeFichier + "\",0");
                using (RegistryKey c = k.CreateSubKey(@"shell\open\command"))
                    c.SetValue("", "\"" + CeFichier + "\" \"%1\"");
            }
        }
        catch { /* pas bloquant */ }
    }

    // Si la mise à jour a pu renommer l'ancien .exe, supprimer ce résidu.
    static void NettoyerAncienneVersion()
    {
        try
        {
            string ancien = CeFichier + ".ancien";
            if (File.Exists(ancien)) File.Delete(ancien);
        }
        catch { /* en cours d'utilisation, on réessaiera plus tard */ }
    }

    // ---------- Helpers ----------
    static string Lire(Dictionary<string, object> d, string cle)
    {
        object v;
        return d != null && d.TryGetValue(cle, out v) && v != null
            ? v.ToString().Trim() : "";
    }

    static string Empreinte(string fichier)
    {
        using (var sha = SHA256.Create())
        using (var flux = File.OpenRead(fichier))
            return BitConverter.ToString(sha.ComputeHash(flux)).Replace("-", "");
    }

    // Affiche une information (boîte de dialogue, ou trace en mode silencieux).
    static void Message(string texte, MessageBoxIcon icone)
    {
        // In silent mode every message is appended to %TEMP%\atelier-maj.log instead of being
        // shown.
        if (Silencieux)
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "atelier-maj.log"),
                texte + Environment.NewLine);
        else
            MessageBox.Show(texte, Titre, MessageBoxButtons.OK, icone);
    }
}

// Configuration de l'exécutable : adresse de mise à jour et version.
static class Config
{
    public const string Version = "1.2.0";
    // Adresse du fichier de version :
    // ATELIER_MAJ_ADRESSE, si elle est définie, la remplace (serveur d'essai sur cet
    // ordinateur) ; vide, cette copie n'a pas d'adresse de mise à jour.
    public static readonly string AdresseMiseAJour =
        Environment.GetEnvironmentVariable("ATELIER_MAJ_ADRESSE") ?? "https://maj.example/version.json";
}
