using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;
using QuavaVex.Models;
using QuavaVex.Properties;
using QuavaVex.Util;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuavaVex.Tests
{
    // Only 002 code whose paths touch no WPF type runs here: Database and PrefCache read Application.Current in their
    // static initialisers, so everything that goes through them (prefs, favorites, JWS, CommandHandler) cannot load under Mono.
    public class QuavaVexTests
    {
        static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        public QuavaVexTests()
        {
            Assert.EndsWith("quavavex-tests-home", Home);
            Directory.CreateDirectory(Home);
        }

        [Fact]
        public async System.Threading.Tasks.Task LimitUpdates_KeepsApplyingAfterACallbackThrew()
        {
            var countdown = new System.Threading.CountdownEvent(1);
            var limiter = new LimitUpdates<int>(0, 1, false, countdown);
            await Assert.ThrowsAsync<InvalidOperationException>(() => limiter.ApplyChange(1, v => throw new InvalidOperationException()));
            Assert.Equal(1, countdown.CurrentCount);

            var applied = new System.Collections.Generic.List<int>();
            await limiter.ApplyChange(2, applied.Add);
            Assert.Equal(new[] { 2 }, applied);
        }

        [Fact]
        public void TextFilter_HtmlToText_KeepsBlocksAndDropsScripts()
        {
            var text = TextFilter.Instance.HtmlToText("<html><head><title>T</title><style>p{}</style></head><body><p>Hello&nbsp;<b>you</b></p>" +
                                                      "<script>alert(1)</script><div>a &amp; b<br>c</div></body></html>");
            Assert.Equal("Hello you\r\na & b\r\nc", text);
        }

        [Fact]
        public void TextFilter_ToDisplayHtml_EncodesPlainTextAndMakesLinks()
        {
            var html = TextFilter.Instance.ToDisplayHtml("1 < 2\nsee www.example.org");
            Assert.Equal("<div id=\"" + TextFilter.MsgWrapperDivId + "\">1 &lt; 2<br>see <a href=\"http://www.example.org\">www.example.org</a></div>", html);
            // HTML keeps its body and head styles, and loses base and meta refresh.
            html = TextFilter.Instance.ToDisplayHtml("<html><head><style>b{}</style><meta http-equiv=\"Refresh\" content=\"0;url=x\"><base href=\"http://e/\"></head>" +
                                                    "<body><b>hi</b></body></html>", isPlain: false);
            Assert.Equal("<div id=\"" + TextFilter.MsgWrapperDivId + "\"><style>b{}</style><b>hi</b></div>", html);
        }

        [Fact]
        public void TextFilter_PrepareForDisplay_RemovesActiveContent()
        {
            var html = "<div onclick=\"x()\" class=\"c\"><script>bad()</script><a href=\" jav&#x61;script:bad()\">a</a>" +
                       "<img src=\"http://e/i.png\" onerror=\"bad()\"><a href=\"http://e/\">b</a></div>";
            TextFilter.Instance.PrepareForDisplay(ref html);
            Assert.Equal("<div class=\"c\"><a>a</a><img src=\"http://e/i.png\"><a href=\"http://e/\">b</a></div>", html);

            var plain = "no markup onclick=x";
            TextFilter.Instance.PrepareForDisplay(ref plain);
            Assert.Equal("no markup onclick=x", plain);
        }

        [Fact]
        public void TextFilter_EncodeUriComponent_MatchesJavaScript()
        {
            Assert.Equal("a%20b%26c%2F%3D%3F-_.!~*'()%C3%A9%E2%82%AC", TextFilter.Instance.EncodeUriComponent("a b&c/=?-_.!~*'()é€"));
            Assert.Equal("", TextFilter.Instance.EncodeUriComponent(null));
        }

        [Fact]
        public void HashData_SameContentAndTypeShareAHash()
        {
            var data = Encoding.UTF8.GetBytes("0123456789");
            var whole = HashData.HashBuffer(data, "image", data.Length);
            Assert.Equal(whole, HashData.HashStream(new MemoryStream(data), "image"));
            Assert.NotEqual(whole, HashData.HashBuffer(data, "file", data.Length));
            // A window of the buffer hashes as that content alone.
            Assert.Equal(HashData.HashBuffer(Encoding.UTF8.GetBytes("2345"), "image", 0), HashData.HashBuffer(data, "image", 4, 2));
        }

        [Fact]
        public void Resources_LoadThroughCustomResourceManager_AndFallBackWithoutCobrandAssembly()
        {
            Assert.IsType<CustomResourceManager>(Resources.ResourceManager);
            var text = Resources.FavsImportedFrom;
            Assert.Contains("{0}", text);
            CustomResourceManager.SetCobrand(CustomResourceManager.Cobrand.Yahoo);
            try
            {
                Assert.Equal(text, Resources.ResourceManager.GetString("FavsImportedFrom"));
            }
            finally
            {
                CustomResourceManager.SetCobrand(CustomResourceManager.Cobrand.None);
            }
        }

        [Fact]
        public void Resources_ValuesReadAsData_HaveTheFormTheirReadersTake()
        {
            // SettingsWindowViewModel reads "name\ncontrol" pairs and finds a page by the same index in the US names.
            var lines = new[] { "\r\n", "\n" };
            var pages = Resources.SettingsPageNames.Split(lines, StringSplitOptions.RemoveEmptyEntries);
            Assert.True(pages.Length > 0 && pages.Length % 2 == 0);
            Assert.Equal(pages.Length / 2, Resources.SettingsUSPageNames.Split(lines, StringSplitOptions.RemoveEmptyEntries).Length);
            // A file-dialog filter is "description|pattern" pairs.
            foreach (var filter in new[] { Resources.ExportDlgFilter, Resources.LegacyImportDlgFilter, Resources.AllFilesExtensionFilter,
                Resources.ReadMailSaveMailFileExtensions, Resources.SupportedFilesExtensions, Resources.TextFilesExtensions })
            {
                Assert.Equal(0, filter.Split('|').Length % 2);
            }
            int.Parse(Resources.MailSentWidthWithAd);
            // The data folder is %LOCALAPPDATA% (no trailing separator) + ProductFolder, where the uninstall helper looks for it.
            Assert.Equal(@"\QuavaVexData", Resources.ProductFolder);
            Assert.Equal(Resources.LocalEmailRoot, Resources.ReadMailSavedOnMyPcCommand);
            // The address book loads, saves and lists "no category" under one name.
            Assert.Equal(Resources.CategoryUncategorized, Resources.Uncategorized);
            Assert.Contains("bad.example", string.Format(Resources.BrowserSettingsBadDomainName, "bad.example"));
            Assert.Contains("someone", string.Format(Resources.MailBoxTitleFormatString, "someone"));
            // BusinessMetrics appends the locale token to each page name and sends site sections and channels as URL parameters.
            Assert.Equal("Launch Mail", string.Format("Launch Mail{0}", Resources.ResourceManager.GetString("Rapid_PageName_Locale_Token")));
            foreach (var key in new[] { "Rapid_SiteSection_Mail", "Rapid_SiteSection_AddressBook", "Rapid_SiteSection_Chat", "Rapid_SiteSection_Settings",
                "Rapid_SiteSection_Popup", "Rapid_SiteSection_DownloadManager", "Rapid_SiteSection_AddFavorite", "Comscore_Channel_Mail", "Comscore_Channel_DownloadManager" })
            {
                Assert.Matches("^[A-Za-z]+$", Resources.ResourceManager.GetString(key));
            }
        }

        [Fact]
        public void EditorAndEmojiPages_FindTheLibrariesTheyLoadInTheEmbeddedZip()
        {
            using (var stream = typeof(TextFilter).Assembly.GetManifestResourceStream("QuavaVex.htmlresources.zip"))
            using (var zip = new System.IO.Compression.ZipArchive(stream))
            {
                string editor;
                using (var reader = new StreamReader(zip.GetEntry("StartEditor.html").Open()))
                {
                    editor = reader.ReadToEnd();
                }
                // The waol-embed handler looks a page's relative URL up with '\' between folders.
                var script = System.Text.RegularExpressions.Regex.Match(editor, "<script src=\"([^\"]+)\"").Groups[1].Value;
                Assert.Contains("tinyMCE", new StreamReader(zip.GetEntry(script.Replace('/', '\\')).Open()).ReadToEnd());
                foreach (var loaded in new[] { @"tinymce\themes\modern\theme.min.js", @"tinymce\skins\lightgray\skin.min.css", @"tinymce\plugins\print\plugin.min.js", @"emojione\emojione.min.css" })
                {
                    Assert.NotNull(zip.GetEntry(loaded));
                }
                Assert.Contains("toImage", new StreamReader(zip.GetEntry(@"emojione\emojione.min.js").Open()).ReadToEnd());
            }
        }

        [Fact]
        public void AbTest_RegistryAssignmentIsKeptUntilTheTestExpires()
        {
            const string name = "HTestAb";
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\DesktopGold"))
            {
                key.DeleteValue("ABTest." + name, false);
            }
            var pending = new AbTest(name) { UseRegistryPref = true, DefaultPrimaryValue = "default", StartDate = DateTime.UtcNow.AddDays(1) };
            pending.AddTestCase(100, "case");
            Assert.Equal("default", pending.GetValue());
            var assigned = (int)Registry.CurrentUser.OpenSubKey(@"Software\DesktopGold").GetValue("ABTest." + name, -1);
            Assert.InRange(assigned, 0, 99);

            var expired = new AbTest(name) { UseRegistryPref = true, DefaultPrimaryValue = "default", Expiration = DateTime.UtcNow.AddDays(-1) };
            expired.AddTestCase(100, "case");
            Assert.Equal("default", expired.GetValue());
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\DesktopGold").GetValue("ABTest." + name));
        }

        [Fact]
        public void WebClientOneShotDownload_UrlThatCannotStart_StillCallsTheCompletionHandler()
        {
            bool dataHandled = false;
            new WebClientOneShotDownload("not a url").SafeDownloadDataAsync((sender, e) => dataHandled = true);
            Assert.True(dataHandled);

            System.ComponentModel.AsyncCompletedEventArgs fileResult = null;
            new WebClientOneShotDownload("not a url").SafeDownloadFileAsync((sender, e) => fileResult = e, Path.Combine(Home, "download.bin"));
            Assert.IsType<UriFormatException>(fileResult?.Error);
        }

        [Fact]
        public void LegacyDatabase_ReadsListsTablesAndValuesInOrder()
        {
            var path = WriteLegacyStore("main.idx", "(1, 2, NULL, 'second'), (1, 1, NULL, 'first'), (2, 1, 'nick', 'Screen Name'), (3, 1, NULL, x'0102')");
            using (var db = new LegacyDatabase(path))
            {
                db.Open();
                Assert.Equal(new[] { "first", "second" }, db.GetList(1));
                Assert.Equal(new[] { "nick", "Screen Name" }, db.GetTable(2));
                Assert.Equal(new byte[] { 1, 2 }, db.GetValue(3));
                Assert.Null(db.GetList(4));
            }
            using (var missing = new LegacyDatabase(Path.Combine(Home, "none.idx")))
            {
                Assert.ThrowsAny<SQLiteException>(() => missing.Open());
            }
        }

        [Fact]
        public void LegacyCarousel971_TruncatedStoreKeepsItemsReadSoFar()
        {
            // A 9.7.1 toolbar value with two items whose second one is cut off two bytes in.
            var item = BitConverter.GetBytes(7u).Concat(BitConverter.GetBytes(9u)).Concat(new byte[] { 1 })
                .Concat(Encoding.Default.GetBytes("icon\0url\0tip\0label\0"));
            var bytes = BitConverter.GetBytes(108u).Concat(BitConverter.GetBytes((ushort)2)).Concat(item).Concat(new byte[] { 7, 0 }).ToArray();
            var path = WriteLegacyStore("Toolbar.lst", "(3, 1, NULL, @v)", bytes);
            var carousel = new LegacyCarouselDatabase(path, "Screen Name").GetCarousel();
            Assert.Equal(new[] { "label" }, carousel.Select(c => c.Label));
            Assert.Equal("url", carousel[0].Url);
        }

        // A legacy store file: one entries table with the given rows; @v stands for value.
        static string WriteLegacyStore(string name, string rows, byte[] value = null)
        {
            var path = Path.Combine(Home, name);
            File.Delete(path);
            using (var connection = new SQLiteConnection("Data Source=" + path + ";Version=3;"))
            {
                connection.Open();
                using (var command = new SQLiteCommand("CREATE TABLE entries(kind INTEGER, seq INTEGER, key TEXT, value BLOB);" +
                    "INSERT INTO entries VALUES " + rows + ";", connection))
                {
                    command.Parameters.AddWithValue("@v", value);
                    command.ExecuteNonQuery();
                }
            }
            return path;
        }
    }
}
