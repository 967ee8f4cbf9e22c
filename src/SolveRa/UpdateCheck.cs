using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.Networking;

namespace SolveRa
{
    /// <summary>
    /// Checks Thunderstore for a newer version and tells the player once they are
    /// in the main menu. One slim request per mod, started at load; the first
    /// plugin to ask owns the message, so several Fentetor plugins show one
    /// combined message.
    /// </summary>
    internal static class UpdateCheck
    {
        /// <summary>
        /// These keys name AppDomain slots that every plugin carrying this class reads and writes.
        /// They must stay identical across plugins, or each plugin ends up with its own results,
        /// counter and message.
        /// </summary>
        const string ResultsKey = "fentetor.valheim.updates.results";
        const string PendingKey = "fentetor.valheim.updates.pending";
        const string OwnerKey = "fentetor.valheim.updates.owner";

        /// <summary>The updates the player chose not to be reminded of, one
        /// per line in the config folder.</summary>
        static string SkipFile
        {
            // Each line is package=latest. A later release has a different pair, so it is reported
            // again.
            get { return Path.Combine(Paths.ConfigPath, "fentetor.valheim.updates.txt"); }
        }

        /// <summary>Asks Thunderstore, or Hexium when the game was installed
        /// through Hexium, for the newest version of the package.</summary>
        static IEnumerator Ask(string title, string package, string version,
            bool hexium, ManualLogSource log)
        {
            string baseUrl = hexium ? "https://hexium.gg" : "https://thunderstore.io";
            // Building the request sits in its own try. If it throws, Ask still reaches the
            // finally below, and Pending is still lowered exactly once for the raise made in
            // Start.
            UnityWebRequest request = null;
            try
            {
                request = UnityWebRequest.Get(
                    baseUrl + "/api/experimental/package/FentetorTeam/" + package + "/");
                request.timeout = 10;
            }
            catch (Exception e)
            {
                log?.LogInfo("Update check could not start: " + e.Message);
                request = null;
            }

            // C# does not allow a yield return inside a try block that has a catch, so the send
            // sits between the two try blocks.
            if (request != null)
                yield return request.SendWebRequest();
            try
            {
                if (request != null)
                {
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        log?.LogInfo("Update check: " + baseUrl + " did not answer (" +
                            request.error + "); no message.");
                    }
                    else
                    {
                        string latest = Latest(request.downloadHandler.text);
                        if (latest == null)
                        {
                            log?.LogInfo("Update check: no version in the answer; " +
                                "no message.");
                        }
                        else
                        {
                            if (Newer(latest, version))
                            {
                                log?.LogInfo("Update check: " + title + " " + latest +
                                    " is out (this is " + version + ").");
                                // Stored as title|version|latest|package. A '|' inside any part
                                // changes the count of pieces, and Show drops that entry.
                                lock (Lock)
                                    Results.Add(title + "|" + version + "|" + latest + "|" + package);
                            }
                            else
                                log?.LogInfo("Update check: " + title + " " + version +
                                    " is the newest.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log?.LogInfo("Update check failed: " + e.Message);
            }
            finally
            {
                request?.Dispose();
                // Every way out of Ask comes through here. A check that never lowers the counter
                // makes Show wait out its full deadline.
                lock (Lock) Pending[0]--;
            }
        }

        /// <summary>Waits for the main menu and for every check to answer.</summary>
        static IEnumerator Show(ManualLogSource log)
        {
            while (FejdStartup.instance == null || !UnifiedPopup.IsAvailable())
                yield return new WaitForSeconds(0.5f);
            // The deadline is set before the two-second pause, so at most 15 s pass after the menu
            // appears. A check that answers later is not shown, because Show runs once.
            float until = Time.realtimeSinceStartup + 15f;
            yield return new WaitForSeconds(2f);
            while (Pending[0] > 0 && Time.realtimeSinceStartup < until)
                yield return new WaitForSeconds(0.5f);

            List<string[]> found;
            // Copied under the lock, because Ask may still be adding entries.
            lock (Lock)
                found = Results.Select(r => r.Split('|')).Where(p => p.Length == 4).ToList();
            HashSet<string> skipped = Skipped();
            // The key includes the latest version, so skipping 1.0.22 does not hide 1.0.23.
            // Duplicates of one package keep the first entry, and the lines are sorted by title.
            found = found.Where(p => !skipped.Contains(p[3] + "=" + p[2]))
                .GroupBy(p => p[3]).Select(g => g.First()).OrderBy(p => p[0]).ToList();
            if (found.Count == 0)
                yield break;

            string lines = string.Join("\n", found.Select(p =>
                "<b>" + p[0] + "</b>: " + p[2] + " is out (you have " + p[1] + ")"));

            // Yes only closes the popup, so the reminder comes back next launch. No appends every
            // shown package=latest pair to the skip file.
            UnifiedPopup.Push(new YesNoPopup("Updates available",
                lines + "\n\nUpdate in your mod manager (Thunderstore, Hexium). Remind me again next time?",
                () => UnifiedPopup.Pop(),
                () => {
                    try { File.AppendAllLines(SkipFile,
                        found.Select(p => p[3] + "=" + p[2])); }
                    catch (Exception e) { log?.LogWarning("Could not save the update reminder: " + e.Message); }
                    UnifiedPopup.Pop();
                }, false, false));
        }

        static readonly object Lock = new object();

        /// <summary>The newest version number in a Thunderstore package
        /// description.</summary>
        static string Latest(string json)
        {
            // Singleline lets .*? cross newlines. Being lazy, it takes the first version_number
            // after "latest". Only digits and dots are captured, for example "1.0.22".
            Match match = Regex.Match(json ?? "",
                "\"latest\"\\s*:\\s*\\{.*?\"version_number\"\\s*:\\s*\"([0-9][0-9.]*)\"",
                RegexOptions.Singleline);
            return match.Success ? match.Groups[1].Value : null;
        }

        /// <summary>True when latest is a higher version than current.</summary>
        static bool Newer(string latest, string current)
        {
            System.Version a, b;
            // Numeric comparison: 1.0.22 > 1.0.9, although as text it sorts lower. A one-part
            // string such as "1" fails TryParse, so the answer is false.
            return System.Version.TryParse(latest, out a)
                && System.Version.TryParse(current, out b)
                && a > b;
        }

        /// <summary>Once per plugin: reads Thunderstore and, if this plugin is
        /// behind, says so once in the main menu.</summary>
        internal static void Start(MonoBehaviour host, string title, string package,
            string version, bool hexium, ManualLogSource log)
        {
            // Batch mode has no main menu to show a message in.
            if (Application.isBatchMode || host == null || string.IsNullOrEmpty(package))
                return;
            // The counter is raised before the check starts, so Show cannot see zero while this
            // check is outstanding.
            lock (Lock) Pending[0]++;
            host.StartCoroutine(Ask(title, package, version, hexium, log));
            // The owner key is never cleared, so only the first plugin in the process starts Show,
            // and only once per game run.
            if (AppDomain.CurrentDomain.GetData(OwnerKey) != null)
                return;
            AppDomain.CurrentDomain.SetData(OwnerKey, true);
            host.StartCoroutine(Show(log));
        }

        /// <summary>Every plugin's newer version found, as
        /// title|version|latest|package.</summary>
        static List<string> Results
        {
            get { return Shared(ResultsKey, () => new List<string>()); }
        }
        static int[] Pending
        {
            // An int[] rather than an int, so that every plugin changes the same counter in place.
            // An int stored as AppDomain data would be a boxed copy.
            get { return Shared(PendingKey, () => new[] { 0 }); }
        }

        /// <summary>One object per key, shared by every plugin through the
        /// AppDomain.</summary>
        static T Shared<T>(string key, Func<T> make) where T : class
        {
            lock (Lock)
            {
                // A slot holding some other type is replaced with a fresh object.
                T current = AppDomain.CurrentDomain.GetData(key) as T;
                if (current != null) return current;
                current = make();
                AppDomain.CurrentDomain.SetData(key, current);
                return current;
            }
        }

        /// <summary>The package=version pairs the player asked not to be
        /// reminded of.</summary>
        static HashSet<string> Skipped()
        {
            try
            {
                // Lines are trimmed and blank ones dropped. Any read error counts as nothing
                // skipped.
                return File.Exists(SkipFile)
                    ? new HashSet<string>(File.ReadAllLines(SkipFile)
                        .Select(l => l.Trim()).Where(l => l.Length > 0))
                    : new HashSet<string>();
            }
            catch (Exception) { return new HashSet<string>(); }
        }
    }
}
