/*
 * Tests one user task each, driving Form1 and the split through Kit. Each test writes its own
 * settings with Kit.Settings and uses a fresh temporary folder, so results do not depend on
 * earlier tests. Kit.Split answers the confirmation boxes and returns their titles and texts,
 * which the tests check together with the files written.
 */
namespace 画像を一括で分割するソフト.Tests
{
    /// <summary>
    /// 利用者の仕事ごとに一つ
    /// </summary>
    public class JobTests
    {
        //起動するとメイン画面が開く
        [Fact]
        public void Main_opens_the_main_window()
        {
            // The entry point blocks inside Application.Run, so a timer started beforehand checks
            // every 50 ms for the Form1, records its title and closes it, which lets Main return.
            string opened = null;
            using System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                Form1 form = Application.OpenForms.OfType<Form1>().FirstOrDefault();
                if (form != null)
                {
                    opened = form.Text;
                    form.Close();
                }
            };
            timer.Start();

            // Main takes no parameters, so both the target and the argument array are null.
            typeof(Form1).Assembly.EntryPoint.Invoke(null, null);

            Assert.Equal("画像を一括で分割するソフト", opened);
        }

        //1000枚を超える選択は、何も書かずに断る
        [Fact]
        public void More_than_1000_pictures_are_refused_before_anything_is_written()
        {
            string dir = Kit.NewDir();
            Kit.Settings(("output_folder_Flg", 1));
            // The 1001 paths are never created, so the refusal has to come before any file is
            // read.
            string[] files = Enumerable.Range(0, 1001).Select(i => Path.Combine(dir, i + ".png")).ToArray();

            List<string> shown = Kit.Split(files, dir, "Run");

            Assert.StartsWith("上限を超えました:分割候補画像の選択数が、1000項目を上回っています。", Assert.Single(shown));
            // With output_folder_Flg on, even the output folder must not have been made.
            Assert.Empty(Directory.GetFileSystemEntries(dir));
        }

        //画面で変えた設定は clsINI で保存され、次に開いた画面に出る
        [Fact]
        public void Settings_changed_in_the_window_are_saved_and_shown_again()
        {
            Kit.Settings();
            // Disposing the form undoes nothing, because each change was saved by its handler at
            // the moment it happened.
            using (Form1 form = new Form1())
            {
                form.txt_input_yokohaba.Value = 800;
                // Index 3 of the export group is BMP, so checking it must store 3.
                Radio(form.rdio_output_export, 3).Checked = true;
                form.output_zip_Flg.Checked = true;
            }

            clsINI cs = new clsINI();
            Assert.Equal(new[] { "800", "3", "1" }, new[] { "txt_input_yokohaba", "rdio_output_export", "output_zip_Flg" }.Select(k => cs.load_int_data(k)));
            using (Form1 form = new Form1())
            {
                Assert.Equal(800, form.txt_input_yokohaba.Value);
                Assert.True(Radio(form.rdio_output_export, 3).Checked);
                // Index 1 is the PNG default written by Kit.Settings, so this shows the saved
                // choice replaced it on reload.
                Assert.False(Radio(form.rdio_output_export, 1).Checked);
                Assert.True(form.output_zip_Flg.Checked);
            }
        }

        /// <summary>
        /// Depends on Form1 placing one panel of radio buttons as the group's first child.
        /// </summary>
        private static RadioButton Radio(GroupBox group, int index) => group.Controls[0].Controls.OfType<RadioButton>().ElementAt(index);

        //確認で条件を示し、進み具合を知らせ、分割画像を書いて終わりを告げる
        [Fact]
        public void Split_asks_with_the_conditions_reports_progress_and_writes_the_tiles()
        {
            string dir = Kit.NewDir();
            Kit.Settings(("output_folder_Flg", 1));
            // a.png is 1001x801 with red over x 0..499; quartering gives a 501-pixel-wide left
            // tile, so tile [1] starts at x 501, inside the blue half.
            string[] files = { Kit.Picture(dir, "a.png", 1001, 801), Kit.Picture(dir, "b.png", 40, 30) };
            List<string> status = new List<string>();

            List<string> shown = Kit.Split(files, dir, "Run", status.Add);

            Assert.Equal(2, shown.Count);
            Assert.StartsWith("画像の分割処理の開始確認:◆田の字に四分割\r\n◆横方向にインデックス番号が増加する", shown[0]);
            Assert.Contains("◆出力先:" + Path.Combine(dir, "Run") + "\r\n◆出力形式:PNG", shown[0]);
            Assert.EndsWith("画像数:2", shown[0]);
            Assert.Equal("処理完了:画像の分割処理が、すべて終わりました。", shown[1]);
            Assert.Contains(status, s => s.EndsWith("1/2枚目分割中..."));

            string run = Path.Combine(dir, "Run");
            // Ordinal sorting gives a fixed order for the eight names, four quarters per picture.
            Assert.Equal(new[] { "aRun[0].png", "aRun[1].png", "aRun[2].png", "aRun[3].png", "bRun[0].png", "bRun[1].png", "bRun[2].png", "bRun[3].png" },
                Directory.GetFiles(run).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            //左上は赤、右上(横 501px 目から)は青
            Assert.Equal(Color.Red.ToArgb(), Kit.PixelOf(Path.Combine(run, "aRun[0].png"), 0, 0).ToArgb());
            Assert.Equal(Color.Blue.ToArgb(), Kit.PixelOf(Path.Combine(run, "aRun[1].png"), 0, 0).ToArgb());
        }

        //中断すると今の画像の後で止まり、書いた分は残り、次の処理は中断されずに始まる
        [Fact]
        public void Cancel_stops_after_the_picture_in_hand_and_the_next_run_starts_uncancelled()
        {
            string dir = Kit.NewDir();
            Kit.Settings();
            string[] files = { Kit.Picture(dir, "a.png", 40, 30), Kit.Picture(dir, "b.png", 40, 30), Kit.Picture(dir, "c.png", 40, 30) };
            clsImageBunkatsu engine = new clsImageBunkatsu();

            // The callback fires while the first picture is being cut, and cancel is set through
            // an instance other than the one Kit.Split creates.
            List<string> shown = Kit.Split(files, dir, "Run", s =>
            {
                if (s.StartsWith("0/3枚目0-0"))
                {
                    engine.Set_Process_cancel_flg(true);
                }
            });

            Assert.Equal("処理完了:画像の分割処理が中断されました。", shown.Last());
            // Tiles land directly in dir because output_folder_Flg is off; all four of a are kept
            // and b is never started.
            Assert.Equal(4, Directory.GetFiles(dir, "aRun*").Length);
            Assert.Empty(Directory.GetFiles(dir, "bRun*"));
            // The flag is cleared once the cancelled run ends, so the next run is not stopped at
            // once.
            Assert.False(engine.Get_Process_cancel_flg());

            shown = Kit.Split(files, dir, "Next");
            Assert.Equal("処理完了:画像の分割処理が、すべて終わりました。", shown.Last());
            // 3 pictures × 4 quarters = 12 tiles.
            Assert.Equal(12, Directory.GetFiles(dir, "*Next*").Length);
        }
    }
}
