/*
 * Pins down the split rules: tile sizes and index order for each mode, file and folder naming, zip
 * output, the encoder picked by the export setting, turning Exif-rotated pictures upright,
 * refusing at the confirmation, and how the settings file keeps keys. Each test saves only the
 * settings it needs over Kit's defaults of width 300, height 500, quarters, row order, suffix
 * names, no folder, no zip and PNG, then runs Kit.Split on pictures it makes and inspects the
 * files written.
 */
using System.IO.Compression;

namespace 画像を一括で分割するソフト.Tests
{
    /// <summary>
    /// 分割・名前・出力先・Exif・設定ファイルの決まりごと
    /// </summary>
    public class RuleTests
    {
        //1001x801 の画像を 幅300 高さ500 で分割したときの、インデックス順の大きさ
        [Theory]
        [InlineData(0, 0, "300x801 300x801 300x801 101x801")]
        [InlineData(1, 0, "1001x500 1001x301")]
        [InlineData(2, 0, "300x500 300x500 300x500 101x500 300x301 300x301 300x301 101x301")]
        [InlineData(2, 1, "300x500 300x301 300x500 300x301 300x500 300x301 101x500 101x301")]
        [InlineData(3, 0, "501x401 500x401 501x400 500x400")]
        [InlineData(4, 0, "1001x401 1001x400")]
        [InlineData(5, 0, "501x801 500x801")]
        public void Each_mode_cuts_tiles_of_its_size_in_index_order(int mode, int idx_add, string sizes)
        {
            // Worked numbers for 1001x801: mode 0 cuts widths 300+300+300+101; mode 1 heights
            // 500+301; mode 2 both, in row order for idx_add 0 and column order for 1; mode 3
            // halves each side with the extra pixel going left and top, 501|500 by 401|400; modes
            // 4 and 5 halve only the height or only the width.
            string dir = Kit.NewDir();
            Kit.Settings(("rdio_thumbnail_type_Flg", mode), ("rdio_output_idx_add_Flg", idx_add));
            string[] files = { Kit.Picture(dir, "a.png", 1001, 801) };

            Kit.Split(files, dir, "Run");

            string[] expected = sizes.Split(' ');
            Assert.Equal(expected.Length, Directory.GetFiles(dir, "aRun*").Length);
            // Tiles are named by index, so reading aRun[0], aRun[1] and onward checks both the
            // sizes and their order.
            Assert.Equal(expected, expected.Select((s, i) => Kit.SizeOf(Path.Combine(dir, "aRun[" + i + "].png"))));
        }

        [Theory]
        [InlineData(0, "aRun[0].png aRun[1].png bRun[0].png bRun[1].png")]
        [InlineData(1, "Runa[0].png Runa[1].png Runb[0].png Runb[1].png")]
        [InlineData(2, "Run1[0].png Run1[1].png Run2[0].png Run2[1].png")]
        public void Tile_names_follow_the_naming_rule(int rule, string names)
        {
            string dir = Kit.NewDir();
            // Mode 5 gives two tiles per picture; rule 0 puts the run name after the source name,
            // 1 before it, and 2 replaces it with a picture number counted from 1.
            Kit.Settings(("output_filename_Flg", rule), ("rdio_thumbnail_type_Flg", 5), ("output_folder_Flg", 1));
            string[] files = { Kit.Picture(dir, "a.png", 40, 30), Kit.Picture(dir, "b.png", 40, 30) };

            Kit.Split(files, dir, "Run");

            Assert.Equal(names.Split(' '), Directory.GetFiles(Path.Combine(dir, "Run")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void Each_run_gets_a_new_folder_name()
        {
            string dir = Kit.NewDir();
            Kit.Settings(("output_folder_Flg", 1));
            string[] files = { Kit.Picture(dir, "a.png", 40, 30) };

            for (int i = 0; i < 3; i++)
            {
                // The same name three times: the first run takes Run, later runs take Run[0] and
                // Run[1] instead of writing into an existing folder.
                Kit.Split(files, dir, "Run");
            }

            foreach (string folder in new[] { "Run", "Run[0]", "Run[1]" })
            {
                Assert.Equal(4, Directory.GetFiles(Path.Combine(dir, folder)).Length);
            }
        }

        [Fact]
        public void Zip_output_puts_the_tiles_into_one_new_archive_each_run()
        {
            string dir = Kit.NewDir();
            // Without the folder flag the zip sits beside the sources, and the second run gets
            // Run[0].zip instead of overwriting.
            Kit.Settings(("output_zip_Flg", 1));
            string[] files = { Kit.Picture(dir, "a.png", 41, 31), Kit.Picture(dir, "b.png", 40, 30) };

            Kit.Split(files, dir, "Run");
            Kit.Split(files, dir, "Run");

            Assert.Equal(new[] { "Run.zip", "Run[0].zip", "a.png", "b.png" }, Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            using ZipArchive zip = ZipFile.OpenRead(Path.Combine(dir, "Run.zip"));
            Assert.Equal(new[] { "aRun[0].png", "aRun[1].png", "aRun[2].png", "aRun[3].png", "bRun[0].png", "bRun[1].png", "bRun[2].png", "bRun[3].png" },
                zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
            using Image tile = Image.FromStream(new MemoryStream(new BinaryReader(zip.GetEntry("aRun[3].png").Open()).ReadBytes(100000)));
            Assert.Equal(new Size(20, 15), tile.Size);
        }

        //拡張子で書き方が決まる。zip の中でも同じ
        [Theory]
        [InlineData(0, ".jpg", "FF-D8", 0)]
        [InlineData(1, ".png", "89-50", 0)]
        [InlineData(2, ".webp", "52-49", 0)]
        [InlineData(2, ".webp", "52-49", 1)]
        [InlineData(3, ".bmp", "42-4D", 0)]
        public void The_export_setting_picks_the_extension_and_its_encoder(int export, string ext, string head, int zip)
        {
            string dir = Kit.NewDir();
            Kit.Settings(("rdio_output_export", export), ("output_zip_Flg", zip));
            string[] files = { Kit.Picture(dir, "a.png", 40, 30) };

            Kit.Split(files, dir, "Run");

            string tile = Path.Combine(dir, "aRun[0]" + ext);
            if (zip == 1)
            {
                using ZipArchive archive = ZipFile.OpenRead(Path.Combine(dir, "Run.zip"));
                // Extracting to where a plain tile would be lets the same checks run on zipped
                // output.
                archive.GetEntry("aRun[0]" + ext).ExtractToFile(tile);
            }
            // Compares the first two bytes with the expected file header, so the format is checked
            // by content and not only by extension.
            Assert.Equal(head, BitConverter.ToString(File.ReadAllBytes(tile), 0, 2));
            Assert.Equal("20x15", Kit.SizeOf(tile));
        }

        //300x200(左が赤、右が青)で格納した JPEG を、Exif の向きに起こしてから上下に分割する
        [Theory]
        [InlineData(3, false, "300x100", false)]
        [InlineData(6, false, "200x150", true)]
        [InlineData(6, true, "200x150", true)]
        [InlineData(8, false, "200x150", false)]
        public void Pictures_are_split_upright_by_their_Exif_orientation(short orientation, bool motorola, string size, bool red_first)
        {
            // The stored picture is 300x200, red on the left. Orientation 3 keeps that shape and
            // gives 300x100 halves with blue at top-left; 6 and 8 give a 200x300 picture cut into
            // 200x150 halves, red at top for 6 and blue for 8.
            string dir = Kit.NewDir();
            Kit.Settings(("rdio_thumbnail_type_Flg", 4));
            string path = Kit.ExifJpeg(dir, orientation, motorola);

            // get_Exif_info has to read the same value from both byte orders the helper writes.
            Assert.Equal(orientation, new clsThumbnail().get_Exif_info(path));
            Kit.Split(new[] { path }, dir, "Run");

            string top = Path.Combine(dir, "exifRun[0].png");
            Assert.Equal(size, Kit.SizeOf(top));
            Assert.Equal(size, Kit.SizeOf(Path.Combine(dir, "exifRun[1].png")));
            Color c = Kit.PixelOf(top, 10, 10);
            // Comparing the red and blue channels avoids exact colors, which JPEG compression
            // shifts.
            Assert.Equal(red_first, c.R > c.B);
        }

        [Fact]
        public void No_at_the_confirmation_writes_nothing()
        {
            string dir = Kit.NewDir();
            Kit.Settings(("output_folder_Flg", 1));
            string[] files = { Kit.Picture(dir, "a.png", 40, 30) };

            List<string> shown = Kit.Split(files, dir, "Run", null, DialogResult.No);

            Assert.StartsWith("画像の分割処理の開始確認:", Assert.Single(shown));
            // Only the source picture is left, so no folder and no tile was made.
            Assert.Equal(files, Directory.GetFileSystemEntries(dir));
        }

        //値は保存したキーごとに残り、無いキーは既定値、長い値は 254 文字に切られる
        [Fact]
        public void The_settings_file_keeps_each_key()
        {
            // Each call uses a new clsINI, so values have to survive through the file and not in
            // one object.
            new clsINI().save_int_data("テスト1", "10");
            Assert.Equal("10", new clsINI().load_int_data("テスト1", "0"));
            // A key never saved returns the default passed in.
            Assert.Equal("既定", new clsINI().load_int_data("保存していないキー", "既定"));

            new clsINI().save_int_data("テスト2", "20");
            new clsINI().save_int_data("テスト1", "11");
            Assert.Equal("11", new clsINI().load_int_data("テスト1"));
            Assert.Equal("20", new clsINI().load_int_data("テスト2"));

            // 300 characters come back as their first 254.
            new clsINI().save_int_data("テスト3", new string('長', 300));
            Assert.Equal(new string('長', 254), new clsINI().load_int_data("テスト3"));
        }
    }
}
