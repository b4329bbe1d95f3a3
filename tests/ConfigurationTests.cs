/*
 * Writes configuration files, loads them through cConfigurationHandler and cConfigurationHandler2,
 * and checks typed reads and the text written back. Failed reads must leave the caller's value
 * unchanged. The second handler is used with both values of its flag: false writes each variable
 * to the file at once, while true holds writes in a cache until WriteCache.
 */
using SupportLibrary.ConfigurationHandler;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

namespace Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void ConfigurationFileLoadGetModifyAndStore()
        {
            File.WriteAllText("config1.cfg", "# comment\r\nlogin_username = admin\r\nurl=a=b\r\ncount=12\r\nflag=true\r\ntext=line1\\nline2\r\n");
            cConfigurationHandler config = new cConfigurationHandler("config1.cfg");
            Assert.True(config.Load());

            string text = "";
            // Spaces around the equals sign are dropped, and the comment line is skipped.
            Assert.True(config.GetConfig("login_username", ref text));
            Assert.Equal("admin", text);
            // The value splits at the first equals sign, giving "a=b", and the third argument cuts
            // it to 2 characters.
            Assert.True(config.GetConfig("url", ref text, 2));
            Assert.Equal("a=", text);
            // The file holds a backslash and an n, which is read as a line break.
            Assert.True(config.GetConfig("text", ref text));
            Assert.Equal("line1\nline2", text);
            int count = 0;
            Assert.True(config.GetConfig("count", ref count));
            count = 5;
            // 12 is outside 0 to 10, so the call fails and leaves count at 5.
            Assert.False(config.GetConfig("count", ref count, 0, 10));
            Assert.Equal(5, count);
            bool flag = false;
            Assert.True(config.GetConfig("flag", ref flag));
            Assert.True(flag);
            text = "mine";
            Assert.False(config.GetConfig("missing", ref text));
            Assert.Equal("mine", text);

            config.ModifyAddConfig("login_username", "pitbull");
            config.ModifyAddConfig("new_item", "1");
            // A backslash before an n is no line break, and a UNC path keeps its two backslashes.
            config.ModifyAddConfig("path", @"\\server\new\r" + "\\\n1");
            Assert.True(config.Store());
            // Store drops the comment, writes keys without spaces, keeps the changed item in
            // place, appends new items in the order added, and doubles the backslashes after the
            // path's first two.
            Assert.Equal("login_username=pitbull\r\nurl=a=b\r\ncount=12\r\nflag=true\r\ntext=line1\\nline2\r\nnew_item=1\r\npath=\\\\server\\\\new\\\\r\\\\\\n1\r\n", File.ReadAllText("config1.cfg"));
            Assert.True(config.Load());
            Assert.True(config.GetConfig("path", ref text));
            Assert.Equal(@"\\server\new\r" + "\\\n1", text);

            Assert.False(new cConfigurationHandler("config_missing.cfg").Load());
        }

        [Fact]
        public void ConfigurationFileDirectAndCachedWithTypedValues()
        {
            File.WriteAllText("config2.cfg", "my key=1\r\nno item line\r\n");
            cConfigurationHandler2 direct = new cConfigurationHandler2("config2.cfg", false);
            Assert.True(direct.WriteVariable("position", new Point(10, 20)));
            Assert.True(direct.WriteVariable("ratio", 2.5));
            Assert.True(direct.WriteVariable("item_1", 7));
            Assert.True(direct.WriteVariable("item_2", 8));
            // The key's space is removed, the line without an equals sign is dropped, and a Point
            // is stored as its ToString text; line ends are normalised to CRLF before comparing.
            Assert.Equal("mykey=1\r\nposition={X=10,Y=20}\r\nratio=2.5\r\nitem_1=7\r\nitem_2=8\r\n", File.ReadAllText("config2.cfg").Replace("\r\n", "\n").Replace("\n", "\r\n"));

            cConfigurationHandler2 cached = new cConfigurationHandler2("config2.cfg", true);
            Point position = Point.Empty;
            Assert.True(cached.ReadVariable("position", ref position));
            Assert.Equal(new Point(10, 20), position);
            double? ratio = null;
            Assert.True(cached.ReadVariable("ratio", ref ratio));
            Assert.Equal(2.5, ratio);
            int? key = null;
            Assert.True(cached.ReadVariable("mykey", ref key));
            Assert.Equal(1, key);
            List<int> items = new List<int>();
            // item_1 and item_2 share the prefix and give 7 and 8.
            Assert.True(cached.ReadVariableList("item_", ref items));
            Assert.Equal(new[] { 7, 8 }, items);
            string text = "kept";
            Assert.False(cached.ReadVariable("missing", ref text, 10));
            Assert.Equal("kept", text);

            Assert.True(cached.WriteVariable("ratio", 3));
            // A cached write reaches only the cache until WriteCache.
            Assert.DoesNotContain("ratio=3", File.ReadAllText("config2.cfg"));
            // While another program reads the file and lets nobody else read it, a direct write
            // fails and keeps the file's items.
            using (new FileStream("config2.cfg", FileMode.Open, FileAccess.Read, FileShare.Write))
            {
                Assert.False(direct.WriteVariable("locked", 1));
            }
            Assert.StartsWith("mykey=1\r\nposition", File.ReadAllText("config2.cfg").Replace("\r\n", "\n").Replace("\n", "\r\n"));
            // A cache that cannot be written is not reported as written.
            cConfigurationHandler2 unwritable = new cConfigurationHandler2("config_folder", true);
            Assert.True(unwritable.WriteVariable("x", 1));
            Directory.CreateDirectory("config_folder");
            Assert.False(unwritable.WriteCache());
            Directory.Delete("config_folder");
            Assert.True(cached.WriteCache());
            Assert.Contains("ratio=3", File.ReadAllText("config2.cfg"));
            Assert.True(cached.Clear());
            Assert.Equal("", File.ReadAllText("config2.cfg"));

            int? missing = 5;
            Assert.False(new cConfigurationHandler2("config_missing2.cfg", true).ReadVariable("x", ref missing));
            Assert.Equal(5, missing);
        }
    }
}
