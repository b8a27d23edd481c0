using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using ValheimAviation.Host;

namespace ValheimAviation.Tests
{
    /// <summary>
    /// A booted game driven as the host drives it: each line is a console command or a player action, and
    /// Run returns what the lines printed. Tests that use it join the "Boot" collection.
    /// </summary>
    internal sealed class HostSession : IDisposable
    {
        private readonly TextWriter _console;
        private readonly StringWriter _log;
        private readonly Actions _actions = new Actions();
        private readonly bool _ownsRoot;

        /// <summary>
        /// The plug-in binds its config once a process (AviationConfig.Bind), taking the values current then as
        /// its defaults. The tests' process binds it as it loads, before any test sets a setting's override, so
        /// that an override never becomes the value of the boots after it.
        /// </summary>
        [ModuleInitializer]
        internal static void BindTheConfigOnce()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "test-defaults.cfg");
            File.Delete(path);
            AviationConfig.Bind(new ConfigFile(path, false));
        }

        private HostSession(string root, bool ownsRoot)
        {
            // The plug-in's unload latches these off for the rest of the process (the game loads it once): each
            // boot here starts them as a new game process does, through their own test resets.
            AviationNativeEffects.DebugResetAllStateForTests();
            AviationBreakup.DebugReset();
            AviationRefuelSound.DebugReset();
            AviationWaterEffects.DebugResetAllStateForTests();
            AviationParkedTiltMonitor.ResetGlobalBudget();
            _console = System.Console.Out;
            _log = new StringWriter();
            System.Console.SetOut(_log);
            _ownsRoot = ownsRoot;
            try
            {
                Boot = Boot.Start(root);
            }
            catch
            {
                System.Console.SetOut(_console);
                throw;
            }
        }

        public Boot Boot { get; }

        /// <summary>Everything printed since the boot began.</summary>
        public string Output => _log.ToString();

        /// <summary>Boots in a fresh folder that is deleted at the end, or in <paramref name="root"/>, which is kept.</summary>
        public static HostSession Start(string root = null)
        {
            return root == null ? new HostSession(NewRoot(), true) : new HostSession(root, false);
        }

        /// <summary>A creature's hit, as the game's attack hands it to what it struck: the IDestructible above the collider.</summary>
        public static void CreatureHit(AviationController aircraft, float damage)
        {
            HitData hit = new HitData();
            hit.m_damage.m_blunt = damage;
            hit.m_point = aircraft.transform.position;
            hit.m_dir = aircraft.transform.forward;
            hit.m_hitType = HitData.HitType.EnemyHit;
            aircraft.gameObject.GetComponentInChildren<UnityEngine.Collider>().GetComponentInParent<IDestructible>().Damage(hit);
        }

        /// <summary>A fresh loader root folder, for a test that boots more than once on it.</summary>
        public static string NewRoot()
        {
            return Path.Combine(Path.GetTempPath(), "aviation-test-" + Guid.NewGuid().ToString("N"), "BepInEx");
        }

        /// <summary>Deletes the folder made by NewRoot, if anything was written into it.</summary>
        public static void DeleteRoot(string root)
        {
            string folder = Path.GetDirectoryName(root);
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Starts the host program itself as a new process on the loader root <paramref name="root"/>, types the
        /// lines into it and returns all it printed: a fresh process, as each start of the game is.
        /// </summary>
        public static string RunProcess(string root, params string[] lines)
        {
            return RunProcessIn(AppContext.BaseDirectory, root, lines);
        }

        /// <summary>As <see cref="RunProcess"/>, with the host program and the plug-in beside it taken from <paramref name="folder"/>.</summary>
        public static string RunProcessIn(string folder, string root, params string[] lines)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(Path.Combine(folder, "ValheimAviation.Host.dll"));
            start.ArgumentList.Add(root);
            using (Process host = Process.Start(start))
            {
                var errors = host.StandardError.ReadToEndAsync();
                foreach (string line in lines)
                {
                    host.StandardInput.WriteLine(line);
                }
                host.StandardInput.Close();
                string output = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                return output + errors.Result;
            }
        }

        public string Run(params string[] lines)
        {
            int start = _log.GetStringBuilder().Length;
            foreach (string line in lines)
            {
                _actions.Run(line);
            }
            return _log.ToString().Substring(start);
        }

        public void Dispose()
        {
            try
            {
                Boot.Stop();
            }
            finally
            {
                System.Console.SetOut(_console);
                if (_ownsRoot)
                {
                    DeleteRoot(Boot.BepInExRoot);
                }
            }
        }
    }
}
