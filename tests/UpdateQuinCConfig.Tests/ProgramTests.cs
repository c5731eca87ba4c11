/*
 * Checks the config-merge program end to end: each test writes a kept ".bak" config and a new
 * config into its own temp folder, runs the program on the new one, and then reads the rewritten
 * file, the side files and the log. The expected values show which keys the backup wins, which the
 * new file wins, and which are dropped or forced. A missing or unreadable backup must leave the
 * config as it was.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace UpdateQuinCConfig.Tests
{
    // Runs the built program as the installer does: "dotnet UpdateQuinCConfig.dll <config>",
    // in a fresh working folder that holds the configs written by each test.
    public class ProgramTests
    {
        /// <summary>
        /// Path.Combine(dir, LogFolder) returns this rooted path unchanged on Windows, so logs and
        /// the copied backup land there rather than under the test folder.
        /// </summary>
        const string LogFolder = @"C:\Users\Public\Documents\BriteRa\Forensic_ToolsLogs\patch_logs";

        static string NewFolder()
        {
            // The "N" format gives 32 hex digits without hyphens, so each test starts in an empty
            // folder of its own.
            string dir = Path.Combine(Path.GetTempPath(), "UpdateQuinCConfig_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        static void Run(string dir, string config)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, UseShellExecute = false };
            // The program's build output is expected beside the test assembly. The working
            // directory makes a bare name such as "App.config" resolve inside dir.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UpdateQuinCConfig.dll"));
            start.ArgumentList.Add(config);
            using (var process = Process.Start(start))
            {
                // WaitForExit returns false if the program is still running after 60 seconds. The
                // exit code is not checked, so only files and log text show the outcome.
                Assert.True(process.WaitForExit(60000));
            }
        }

        static string Log(string dir)
        {
            // Reads the first .log found. This throws if the folder is missing or holds no log.
            return File.ReadAllText(Directory.GetFiles(Path.Combine(dir, LogFolder), "*.log")[0]);
        }

        [Fact]
        public void AppConfigIsMergedWithTheKeptConfig()
        {
            string dir = NewFolder();
            File.WriteAllText(Path.Combine(dir, "App.config.bak"),
@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <appSettings>
    <add key=""ServerName"" value=""customer-host"" />
    <add key=""OldKey"" value=""old"" />
    <add key=""IsEDDM"" value=""false"" />
    <add key=""ServicePackNumber"" value=""1"" />
    <add key=""LivePreviewCOA"" value=""true"" />
    <add key=""AgentNotificationInterval"" value=""60"" />
  </appSettings>

  <system.serviceModel>
    <client>
      <endpoint name=""Jobs"" address=""http://old-host/jobs"" binding=""basicHttpBinding"" contract=""IJobs"" />
      <endpoint name=""Custom"" address=""http://customer-host/custom"" binding=""basicHttpBinding"" contract=""ICustom"" />
    </client>
  </system.serviceModel>
</configuration>");
            string newConfig =
@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <appSettings>
    <add key=""ServerName"" value=""localhost"" />
    <add key=""NewKey"" value=""new"" />
    <add key=""IsEDDM"" value=""true"" />
    <add key=""ServicePackNumber"" value=""2"" />
    <add key=""LivePreviewCOA"" value=""false"" />
    <add key=""AgentNotificationInterval"" value=""30"" />
  </appSettings>
  <system.serviceModel>
    <client>
      <endpoint name=""Jobs"" address=""http://new-host/jobs"" binding=""basicHttpBinding"" contract=""IJobs"" />
    </client>
  </system.serviceModel>
</configuration>";
            File.WriteAllText(Path.Combine(dir, "App.config"), newConfig);

            Run(dir, "App.config");

            string merged = File.ReadAllText(Path.Combine(dir, "App.config"));
            // ServerName keeps the backup's value over "localhost". OldKey, which the new file
            // lacks, is dropped, and NewKey, which only the new file has, is added.
            Assert.Contains(@"<add key=""ServerName"" value=""customer-host"" />", merged);
            Assert.DoesNotContain("OldKey", merged);
            Assert.Contains(@"<add key=""NewKey"" value=""new"" />", merged);
            // IsEDDM and ServicePackNumber take the new values. LivePreviewCOA is removed although
            // both files hold it, and AgentNotificationInterval becomes 15, which neither file
            // holds.
            Assert.Contains(@"<add key=""IsEDDM"" value=""true"" />", merged);
            Assert.Contains(@"<add key=""ServicePackNumber"" value=""2"" />", merged);
            Assert.DoesNotContain("LivePreviewCOA", merged);
            Assert.Contains(@"<add key=""AgentNotificationInterval"" value=""15"" />", merged);
            // Endpoints match by name: Jobs takes the new address, and Custom, found only in the
            // backup, is kept.
            Assert.Contains("http://new-host/jobs", merged);
            Assert.DoesNotContain("http://old-host/jobs", merged);
            Assert.Contains("http://customer-host/custom", merged);
            // The blank line between the sections must survive the rewrite, and \r?\n accepts
            // either line ending.
            Assert.Matches(@"</appSettings>\r?\n\s*\r?\n\s*<system.serviceModel>", merged);
            // The result is also written to mergedApp.config, and the untouched new file is saved
            // as App.config.new.
            Assert.Equal(merged, File.ReadAllText(Path.Combine(dir, "mergedApp.config")));
            Assert.Equal(newConfig, File.ReadAllText(Path.Combine(dir, "App.config.new")));
            Assert.True(File.Exists(Path.Combine(dir, LogFolder, "App.config.bak")));
            Assert.Contains("AppSetting removing the key as this is deleted in trunk", Log(dir));
        }

        [Fact]
        public void ProcessingManagerConfigTakesTheNewAssemblyBinding()
        {
            string dir = NewFolder();
            string config = Path.Combine(dir, "ProcessingManager.exe.config");
            File.WriteAllText(config + ".bak",
@"<configuration>
  <appSettings>
    <add key=""ServerName"" value=""customer-host"" />
  </appSettings>
  <runtime>
    <assemblyBinding xmlns=""urn:schemas-microsoft-com:asm.v1"">
      <dependentAssembly><bindingRedirect oldVersion=""0.0.0.0-1.0.0.0"" newVersion=""1.0.0.0"" /></dependentAssembly>
    </assemblyBinding>
  </runtime>
</configuration>");
            File.WriteAllText(config,
@"<configuration>
  <appSettings>
    <add key=""ServerName"" value=""localhost"" />
  </appSettings>
  <runtime>
    <assemblyBinding xmlns=""urn:schemas-microsoft-com:asm.v1"">
      <dependentAssembly><bindingRedirect oldVersion=""0.0.0.0-2.0.0.0"" newVersion=""2.0.0.0"" /></dependentAssembly>
    </assemblyBinding>
  </runtime>
</configuration>");

            // Passes a full path, where the first test passed a bare name.
            Run(dir, config);

            string merged = File.ReadAllText(config);
            // The binding redirect comes only from the new file, while appSettings are still
            // merged with the backup.
            Assert.Contains(@"newVersion=""2.0.0.0""", merged);
            Assert.DoesNotContain(@"newVersion=""1.0.0.0""", merged);
            Assert.Contains(@"value=""customer-host""", merged);
            Assert.Contains("Assembly binding node replaced successfully", Log(dir));
        }

        [Fact]
        public void NothingIsMergedWithoutAUsableBackup()
        {
            string dir = NewFolder();
            string config = Path.Combine(dir, "App.config");
            string text = @"<configuration><appSettings><add key=""ServerName"" value=""localhost"" /></appSettings></configuration>";
            File.WriteAllText(config, text);

            Run(dir, "App.config");
            // With no backup, nothing new appears in the folder.
            Assert.Equal(new[] { config }, Directory.GetFileSystemEntries(dir));

            // A backup that is not XML makes the merge fail: the config keeps its text and the
            // exception is logged.
            File.WriteAllText(config + ".bak", "not xml");
            Run(dir, "App.config");
            Assert.Equal(text, File.ReadAllText(config));
            Assert.Contains("Exception occured in ProcessXML", Log(dir));
        }
    }
}
