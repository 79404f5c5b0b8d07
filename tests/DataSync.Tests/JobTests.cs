/*
 * End-to-end tests that start the built DataSync.exe inside a Sandbox, with the Python stub server
 * in front of it, and then check the local SQLite tables, the downloaded images and the error
 * files the program leaves. Each test fills Sandbox.Tables before calling Run, because Run writes
 * them out for the stub at that moment. Sql then reads rows back as pipe-joined strings. The last
 * test calls Program.MakeThumbnail directly on a drawn image. Tests run one at a time, as set for
 * the whole assembly.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataSync.Tests
{
    public class JobTests
    {
        [Fact]
        public void PerAddressUpdateReplacesTheSixQuadatorTables()
        {
            using (var box = new Sandbox("quadator"))
            {
                // A stale row put in first, so the later check on xssjk_qita shows the update
                // replaced the table's contents rather than adding to them.
                box.Sql("insert into xssjk_qita (xinhao) values ('old')");
                box.Tables["tn_gudingyaoyuanjian"] = new[] { box.Record("xssjk_gudingyaoyuanjian", "xinhao", "GY1", "houdu-min", "1.5") };
                box.Tables["tn_gudingyuankongjian"] = new[] { box.Record("xssjk_gudingyuankongjian", "xinhao", "GK1"), box.Record("xssjk_gudingyuankongjian", "xinhao", "GK2") };
                // Rows whose leibie differs from the table's own kind are expected to be dropped:
                // ZJ2 here and HD2 below are served but do not end up stored.
                box.Tables["tn_zhijia"] = new[] { box.Record("xssjk_zhijia", "xinhao", "ZJ1", "leibie", "支架"), box.Record("xssjk_zhijia", "xinhao", "ZJ2", "leibie", "其他") };
                box.Tables["tn_huodongjian"] = new[] { box.Record("xssjk_huodongjian", "xinhao", "HD1", "leibie", "活动件"), box.Record("xssjk_huodongjian", "xinhao", "HD2", "leibie", "支架") };
                box.Tables["tn_guijiaojian"] = new[] { box.Record("xssjk_guijiaojian", "xinhao", "FS1", "leibie", "防水栓") };
                // A null value is served for additionfields, and the assertion below expects it
                // stored as an empty string, not as NULL.
                box.Tables["tn_qita"] = new[] { box.Record("xssjk_qita", "xinhao", "QT1", "additionfields", null) };

                Assert.Equal(0, box.Run());

                Assert.Equal(new[] { "GY1|1.5" }, box.Sql("select xinhao, \"houdu-min\" from xssjk_gudingyaoyuanjian"));
                Assert.Equal(new[] { "GK1", "GK2" }, box.Sql("select xinhao from xssjk_gudingyuankongjian"));
                Assert.Equal(new[] { "ZJ1|支架" }, box.Sql("select xinhao, leibie from xssjk_zhijia"));
                Assert.Equal(new[] { "HD1" }, box.Sql("select xinhao from xssjk_huodongjian"));
                Assert.Equal(new[] { "FS1" }, box.Sql("select xinhao from xssjk_guijiaojian"));
                Assert.Equal(new[] { "QT1|''" }, box.Sql("select xinhao, quote(additionfields) from xssjk_qita"));
                Assert.False(File.Exists(Path.Combine(box.Dir, "update_error.txt")));
            }
        }

        [Fact]
        public void CommonQueryUpdateStoresExactlyTheListedColumns()
        {
            using (var box = new Sandbox("czdy"))
            {
                // The "unlisted" column is served but must not reach the local table.
                box.Tables["xssjk_czdy_fangshuijian"] = new[] { Sandbox.Row("xinhao", "F1", "guige", "M8", "unlisted", "x") };
                box.Tables["xssjk_czdy_jiaosuojian"] = new[] { Sandbox.Row("xinhao", "J1", "xingzhuang", "圆") };
                box.Tables["xssjk_czdy_qita"] = new[] { Sandbox.Row("xinhao", "Q1", "leixing", "L", "caizhi", "钢") };

                Assert.Equal(0, box.Run());

                // In select * output every local column shows up, empty where nothing was sent, so
                // the pipes fix positions: "F1||M8" means guige is the third column, and in the
                // next two checks xingzhuang is the last column of its table and caizhi the fifth
                // of seven.
                Assert.Equal(new[] { "F1||M8||||||||" }, box.Sql("select * from xssjk_czdy_fangshuijian"));
                Assert.Equal(new[] { "J1|||||||||||||圆" }, box.Sql("select * from xssjk_czdy_jiaosuojian"));
                Assert.Equal(new[] { "Q1|L|||钢||" }, box.Sql("select * from xssjk_czdy_qita"));
                Assert.False(File.Exists(Path.Combine(box.Dir, "update_error.txt")));
            }
        }

        [Fact]
        public void ImagesAreFetchedWhenMissingOrChangedAndThumbnailedInTheDefaultMode()
        {
            // An empty makethumbnilmode selects the default thumbnail mode, which fits the image
            // inside 205x154 and keeps its aspect ratio.
            using (var box = new Sandbox("czdy", makethumbnilmode: ""))
            {
                box.Tables["xssjk_czdy_fangshuijian"] = new[] { Sandbox.Row("xinhao", "F1", "tupian", "sub/x.png", "gongyitu", "../y.png") };
                box.Tables["xssjk_czdy_jiaosuojian"] = new[] { Sandbox.Row("xinhao", "J1", "tupian", "z.png") };
                // An empty array serves the table with no rows, unlike leaving the key out, which
                // makes the fetch fail.
                box.Tables["xssjk_czdy_qita"] = new Dictionary<string, string>[0];
                box.Image("sub/x.png", 800, 600);
                box.Image("z.png", 10, 10);
                box.Image("__/y.png", 10, 10); // the server's name for "__/y.png" is that of "../y.png" too
                string big = Path.Combine(box.Dir, "big"), minipic = Path.Combine(box.Dir, "minipic");

                box.Run();
                Assert.Equal(File.ReadAllBytes(Path.Combine(box.ServerFiles, "sub/x.png")), File.ReadAllBytes(Path.Combine(big, "sub/x.png")));
                using (var thumbnail = Image.FromFile(Path.Combine(minipic, "sub/x.png")))
                    Assert.Equal(new Size(205, 153), thumbnail.Size);
                // The "../y.png" path must not be written one level above big, into the sandbox
                // folder itself.
                Assert.False(File.Exists(Path.Combine(box.Dir, "y.png")));

                // The server copy of x.png changes, so the second run must fetch it again and
                // rebuild its thumbnail.
                box.Image("sub/x.png", 600, 800);
                var old = new DateTime(2000, 1, 1);
                // Only the local write time of the unchanged z.png is moved back; the assertion
                // below expects the run not to fetch it again.
                File.SetLastWriteTime(Path.Combine(big, "z.png"), old);
                box.Run();
                Assert.Equal(File.ReadAllBytes(Path.Combine(box.ServerFiles, "sub/x.png")), File.ReadAllBytes(Path.Combine(big, "sub/x.png")));
                using (var thumbnail = Image.FromFile(Path.Combine(minipic, "sub/x.png")))
                    Assert.Equal(new Size(115, 154), thumbnail.Size);
                Assert.Equal(old, File.GetLastWriteTime(Path.Combine(big, "z.png")));
                Assert.False(File.Exists(Path.Combine(box.Dir, "y.png")));
            }
        }

        [Fact]
        public void UnknownCompanyExitsWithMinusOneAndSyncsNothing()
        {
            using (var box = new Sandbox("nosuchcompany"))
            {
                byte[] before = File.ReadAllBytes(box.Db);
                // A process exit code of -1 is seen as 255 here, because Unix keeps only its low 8
                // bits; the database file is then compared byte for byte.
                Assert.Equal(255, box.Run());
                Assert.Equal(before, File.ReadAllBytes(box.Db));
            }
        }

        [Fact]
        public void FailedCommonQueryIsReportedAfterTheEarlierTablesWereReplaced()
        {
            using (var box = new Sandbox("czdy"))
            {
                // Only the first table is served, and its image is not on the server; the later
                // common-query tables have no entry in tables.json.
                box.Tables["xssjk_czdy_fangshuijian"] = new[] { Sandbox.Row("xinhao", "F1", "tupian", "missing.png") };

                box.Run();

                Assert.StartsWith("电子样册数据更新失败", File.ReadAllText(Path.Combine(box.Dir, "update_error.txt")));
                Assert.Equal(new[] { "F1" }, box.Sql("select xinhao from xssjk_czdy_fangshuijian"));
                // The downloads log records the request path for the missing image.
                Assert.Contains("getfile/file/missing_png", File.ReadAllText(Path.Combine(box.Dir, "downloads_error.txt")));
            }
        }

        [Fact]
        public void FailedPerAddressUpdateLeavesTheTableAsItWas()
        {
            using (var box = new Sandbox("eldavio"))
            {
                // The first run serves no tables, so the fetch of sq_jiaosuojian fails; the table
                // must keep this row, and the failure is written to get_webs_error.txt.
                box.Sql("insert into xssjk_sq_jiaosuojian (xinhao) values ('old')");

                box.Run();

                Assert.Equal(new[] { "old" }, box.Sql("select xinhao from xssjk_sq_jiaosuojian"));
                Assert.Contains("sq_jiaosuojian", File.ReadAllText(Path.Combine(box.Dir, "get_webs_error.txt")));

                // The second run serves the table but leaves out columns the local table has,
                // which fails the update and must still leave "old" in place.
                box.Tables["sq_jiaosuojian"] = new[] { Sandbox.Row("xinhao", "new") }; // lacks tupian and the other columns
                box.Run();

                Assert.Equal(new[] { "old" }, box.Sql("select xinhao from xssjk_sq_jiaosuojian"));
                Assert.StartsWith("电子样册数据更新失败", File.ReadAllText(Path.Combine(box.Dir, "update_error.txt")));
            }
        }

        [Theory]
        [InlineData("W", 205, 102, false)]
        [InlineData("H", 308, 154, false)]
        [InlineData("Cut", 205, 154, true)]
        [InlineData("unknown", 205, 154, false)]
        public void ThumbnailModesGiveTheirSizes(string mode, int thumbWidth, int thumbHeight, bool cropped)
        {
            string dir = Path.Combine(Path.GetTempPath(), "datasync-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // A 1000x500 image: red edges left and right of a green middle in the 205:154 ratio.
                using (var image = new Bitmap(1000, 500))
                using (var g = Graphics.FromImage(image))
                {
                    g.Clear(Color.Red);
                    g.FillRectangle(Brushes.Lime, 167, 0, 666, 500);
                    image.Save(Path.Combine(dir, "big.png"));
                }

                // Target box 205x154 for every mode; worked sizes: W fixes the width, giving
                // 1000x500 -> 205x102; H fixes the height, giving 308x154; Cut crops to exactly
                // 205x154; an unknown mode stretches to 205x154.
                Program.MakeThumbnail(Path.Combine(dir, "big.png"), Path.Combine(dir, "small.jpg"), 205, 154, mode);

                using (var thumbnail = new Bitmap(Path.Combine(dir, "small.jpg")))
                {
                    Assert.Equal(new Size(thumbWidth, thumbHeight), thumbnail.Size);
                    // The pixel two columns in is green only if the red side bands were cut away;
                    // stretching or scaling keeps them red.
                    Assert.Equal(cropped, thumbnail.GetPixel(2, thumbHeight / 2).G > 128);
                }
            }
            finally
            {
                // Deletes the whole temporary folder even when an assertion fails.
                Directory.Delete(dir, true);
            }
        }
    }
}
