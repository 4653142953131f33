/*
 * Runs Plugin.Update through Dll.Call, with a fresh repository folder holding project App and a
 * fresh target folder for each test. The project's filelist is written from the rows given. The
 * tests check each kind of row, rollback after a failed download and the missing-list case. They
 * also check ConfigUpdater merging an appSettings or applicationSettings diff into a config.
 */
using DllLoader;
using Microsoft.Win32;
using SimpleGuiUpdater;
using System;
using System.IO;
using System.Xml;
using Xunit;

namespace Tests
{
    public class UpdaterTests
    {
        private readonly string repository = Files.NewFolder();
        private readonly string project;
        private readonly string target = Files.NewFolder();

        public UpdaterTests()
        {
            project = Directory.CreateDirectory(Path.Combine(repository, "App")).FullName;
        }

        private bool Update(params string[] list)
        {
            // With no rows, no filelist.txt is written, so the list cannot be loaded.
            if (list.Length > 0)
                Files.Write(project, "filelist.txt", string.Join("\n", list));
            string updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.dll");
            // Empty arguments keep logging at INFO and suppress the message box.
            return (bool)Dll.Call(updater, "SimpleGuiUpdater.Plugin", "Update", new object[] { new string[0], target, Files.Url(repository), "App" });
        }

        private string Serve(string name, string text)
        {
            Files.Write(project, name, text);
            // Returns the list row name=MD5 of the text, so the file counts as unchanged only
            // where its local content matches.
            return name + "=" + Files.Md5(text);
        }

        private const string AppConfig = "<configuration><appSettings><add key=\"a\" value=\"1\" /></appSettings></configuration>";
        private const string AppDiff = "<appSettings><AC><add key=\"a\" value=\"2\" /></AC></appSettings>";

        private string Local(string name) => File.Exists(Path.Combine(target, name)) ? File.ReadAllText(Path.Combine(target, name)) : null;

        [Fact]
        public void UpdateActsOnEachRowOfTheList()
        {
            Files.Write(target, "changed.txt", "old");
            // The old timestamp is checked again below to show that an unchanged file is not
            // rewritten.
            File.SetLastWriteTime(Files.Write(target, "same.txt", "same"), new DateTime(2000, 1, 1));
            Files.Write(target, "kept.txt", "mine");
            Files.Write(target, "gone.txt", "bye");
            Files.Write(target, "app.config", AppConfig);

            // Expected per row: replace the file, keep the unchanged one, and keep the local copy
            // under K. Also merge app.diff into app.config under F, delete under D, and register
            // tray.sh for startup under R.
            Assert.True(Update(
                Serve("changed.txt", "new"),
                Serve("same.txt", "same"),
                Serve("kept.txt", "theirs") + "=K",
                Serve("app.diff", AppDiff) + "=F=app.config",
                "gone.txt=00=D",
                Serve("tray.sh", "echo") + "=R"));

            Assert.Equal("new", Local("changed.txt"));
            Assert.Equal(2000, File.GetLastWriteTime(Path.Combine(target, "same.txt")).Year);
            Assert.Equal("mine", Local("kept.txt"));
            Assert.Contains("value=\"2\"", Local("app.config"));
            Assert.Null(Local("gone.txt"));
            // No bak_ folders are expected to remain after a successful update.
            Assert.Empty(Directory.GetDirectories(target, "bak_*"));
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
            {
                // The value is named tray, after the file name without extension; deleting it
                // keeps the current user's registry clean.
                Assert.Equal(Path.Combine(target, "tray.sh"), run.GetValue("tray"));
                run.DeleteValue("tray");
            }
        }

        [Fact]
        public void UpdateRollsBackWhenAFileCannotBeDownloaded()
        {
            Files.Write(target, "a.txt", "old");
            Files.Write(target, "app.config", AppConfig);
            // missing.txt is not served, so its download fails after a.txt and app.diff were
            // handled. The whole set is rolled back and false is returned.
            Assert.False(Update(Serve("a.txt", "new"),
                Serve("app.diff", AppDiff) + "=F=app.config",
                "missing.txt=00"));
            Assert.Equal("old", Local("a.txt"));
            Assert.Contains("value=\"1\"", Local("app.config"));
            Assert.Null(Local("app.diff"));
        }

        [Fact]
        public void UpdateFailsWithoutAList()
        {
            Assert.False(Update());
        }

        /// <summary>
        /// Each section starts with a comment, which the merges must keep.
        /// </summary>
        private const string Config = "<configuration><appSettings><!-- keys --><add key=\"a\" value=\"1\" /><add key=\"b\" value=\"2\" /></appSettings>"
            + "<applicationSettings><X.Properties.Settings><!-- settings --><setting name=\"s1\" serializeAs=\"String\"><value>one</value></setting></X.Properties.Settings></applicationSettings></configuration>";

        private XmlDocument Merge(string diff)
        {
            // Writes a fresh x.config and x.diff into the target, merges them in this process and
            // reloads the result.
            string config = Files.Write(target, "x.config", Config);
            ConfigUpdater.UpdateConfig(config, Files.Write(target, "x.diff", diff));
            XmlDocument merged = new XmlDocument();
            merged.Load(config);
            return merged;
        }

        private static string Section(XmlDocument document, string name) => document.DocumentElement[name].OuterXml;

        [Fact]
        public void AppSettingsDiffChangesRemovesAndAddsOnlyAppSettings()
        {
            // AC changes a to 10, RE removes b by key and AC adds c, while applicationSettings
            // must stay as parsed.
            XmlDocument merged = Merge("<appSettings><AC><add key=\"a\" value=\"10\" /></AC><RE><add key=\"b\" value=\"\" /></RE><AC><add key=\"c\" value=\"3\" /></AC></appSettings>");
            Assert.Equal("<appSettings><!-- keys --><add key=\"a\" value=\"10\" /><add key=\"c\" value=\"3\" /></appSettings>", Section(merged, "appSettings"));
            Assert.Equal(Section(Original, "applicationSettings"), Section(merged, "applicationSettings"));
        }

        [Fact]
        public void ApplicationSettingsDiffChangesAndAddsOnlyApplicationSettings()
        {
            // Changes s1 and adds s2 and s3; the empty value element comes back serialized as an
            // open and a close tag.
            XmlDocument merged = Merge("<applicationSettings><X.Properties.Settings>"
                + "<AC><setting name=\"s1\" serializeAs=\"String\"><value>uno</value></setting></AC>"
                + "<AC><setting name=\"s2\" serializeAs=\"String\"><value>two</value></setting></AC>"
                + "<AC><setting name=\"s3\" serializeAs=\"String\"><value /></setting></AC></X.Properties.Settings></applicationSettings>");
            Assert.Equal("<X.Properties.Settings><!-- settings --><setting name=\"s1\" serializeAs=\"String\"><value>uno</value></setting>"
                + "<setting name=\"s2\" serializeAs=\"String\"><value>two</value></setting>"
                + "<setting name=\"s3\" serializeAs=\"String\"><value></value></setting></X.Properties.Settings>", merged.DocumentElement["applicationSettings"].InnerXml);
            Assert.Equal(Section(Original, "appSettings"), Section(merged, "appSettings"));
        }

        /// <summary>
        /// Parsed anew on each access, so comparisons use an untouched copy of Config.
        /// </summary>
        private static XmlDocument Original
        {
            get
            {
                XmlDocument document = new XmlDocument();
                document.LoadXml(Config);
                return document;
            }
        }
    }
}
