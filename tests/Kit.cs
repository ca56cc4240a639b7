/*
 * Gives the tests their shared tools: a temporary folder per use, a full set of saved split
 * settings, red-and-blue test pictures, a JPEG carrying only an Exif orientation, size and pixel
 * readers, and a way to run the split as the window does. At module load the settings location is
 * pointed at a new temporary folder. Split runs a WinForms message loop on the test thread, with
 * one timer starting the split and another answering each message box, and returns the boxes'
 * titles and texts.
 */
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    //net48 に無いので、モジュール初期化子のための属性をここで宣言する
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace 画像を一括で分割するソフト.Tests
{
    /// <summary>
    /// テスト用の画像・設定・MessageBox への応答
    /// </summary>
    static class Kit
    {
        //clsINI が設定ファイルの場所を決める前に、その場所を一時フォルダへ移す
        [ModuleInitializer]
        internal static void Init() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewDir());

        internal static string NewDir()
        {
            // The N format gives 32 hex digits without dashes, so each call gets a folder no other
            // test uses.
            string dir = Path.Combine(Path.GetTempPath(), "bunkatsu-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        //8つの設定を保存する。指定の無いものは 幅300 高さ500 田の字 横方向 末尾 フォルダ無し zip無し PNG
        internal static void Settings(params (string key, int value)[] changes)
        {
            var values = new Dictionary<string, int>
            {
                ["txt_input_yokohaba"] = 300, ["num_input_takasa"] = 500, ["rdio_thumbnail_type_Flg"] = 3, ["rdio_output_idx_add_Flg"] = 0,
                ["output_filename_Flg"] = 0, ["output_folder_Flg"] = 0, ["output_zip_Flg"] = 0, ["rdio_output_export"] = 1,
            };
            // A later change for the same key overwrites an earlier one.
            foreach (var (key, value) in changes)
            {
                values[key] = value;
            }

            clsINI cs = new clsINI();
            // All eight keys are written every time, so values saved by an earlier test never
            // carry over.
            foreach (var kv in values)
            {
                cs.save_int_data(kv.Key, kv.Value.ToString());
            }
        }

        //左半分が赤、右半分が青の画像
        internal static string Picture(string dir, string name, int w, int h, ImageFormat format = null)
        {
            string path = Path.Combine(dir, name);
            using Bitmap bmp = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Blue);
                // w / 2 is integer division: for w = 1001 red covers x 0..499 and blue starts at x
                // 500.
                g.FillRectangle(Brushes.Red, 0, 0, w / 2, h);
            }
            bmp.Save(path, format ?? ImageFormat.Png);
            return path;
        }

        //Exif の回転情報(Orientation)だけを持つ JPEG。motorola なら MM(ビッグエンディアン)で書く
        internal static string ExifJpeg(string dir, short orientation, bool motorola)
        {
            string path = Picture(dir, "exif.jpg", 300, 200, ImageFormat.Jpeg);
            byte o = (byte)orientation;
            byte[] tiff = motorola
                ? new byte[] { 0x4D, 0x4D, 0, 42, 0, 0, 0, 8, 0, 1, 0x01, 0x12, 0, 3, 0, 0, 0, 1, 0, o, 0, 0, 0, 0, 0, 0 }
                : new byte[] { 0x49, 0x49, 42, 0, 8, 0, 0, 0, 1, 0, 0x12, 0x01, 3, 0, 1, 0, 0, 0, o, 0, 0, 0, 0, 0, 0, 0 };
            // A JPEG segment length counts its own two length bytes, the six Exif header bytes and
            // the TIFF block, but not the two marker bytes.
            int length = 2 + 6 + tiff.Length;
            // The length goes in high byte first, as JPEG segment lengths are big-endian.
            byte[] app1 = new byte[] { 0xFF, 0xE1, (byte)(length >> 8), (byte)length }.Concat(System.Text.Encoding.ASCII.GetBytes("Exif\0\0")).Concat(tiff).ToArray();

            byte[] jpg = File.ReadAllBytes(path);
            // The first two bytes are the JPEG start marker, so the new APP1 segment goes right
            // after them, ahead of everything the encoder wrote.
            File.WriteAllBytes(path, jpg.Take(2).Concat(app1).Concat(jpg.Skip(2)).ToArray());
            return path;
        }

        //WebP も読めるように SkiaSharp で読む
        internal static string SizeOf(string path)
        {
            using SkiaSharp.SKCodec codec = SkiaSharp.SKCodec.Create(path);
            return codec.Info.Width + "x" + codec.Info.Height;
        }

        internal static Color PixelOf(string path, int x, int y)
        {
            using Bitmap bmp = new Bitmap(path);
            return bmp.GetPixel(x, y);
        }

        //画面と同じ呼び方で、画面のスレッド(Application.Run の中)で分割し、出た MessageBox に answer で答える。
        //出た MessageBox を「タイトル:本文」で返す
        internal static List<string> Split(string[] files, string dir, string name, Action<string> status = null, DialogResult answer = DialogResult.Yes)
        {
            List<string> shown = new List<string>();
            HashSet<Form> answered = new HashSet<Form>();
            ApplicationContext context = new ApplicationContext();
            Exception error = null;

            //Mono のタイマーは Tick の中では次の Tick を出さないので、答える役と動かす役を分ける
            using System.Windows.Forms.Timer answering = new System.Windows.Forms.Timer { Interval = 20 };
            answering.Tick += (s, e) =>
            {
                // ToArray takes a snapshot because answering closes forms and changes OpenForms
                // during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                {
                    // Only forms with a private msgbox_text field are treated as message boxes;
                    // every other form is ignored.
                    FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    // The answered set stops a box from being recorded again on later ticks before
                    // it has closed.
                    if (text != null && f.Visible && answered.Add(f))
                    {
                        shown.Add(f.Text + ":" + text.GetValue(f));
                        // Setting DialogResult on a modal form closes it and hands that value to
                        // its ShowDialog caller.
                        f.DialogResult = answer;
                    }
                }
            };

            using System.Windows.Forms.Timer starting = new System.Windows.Forms.Timer { Interval = 1 };
            starting.Tick += async (s, e) =>
            {
                // Stopped first so the split starts only once, even though the handler awaits.
                starting.Stop();
                try { await new clsImageBunkatsu().Output_Image_Chopping(files, dir, name, status); }
                catch (Exception ex) { error = ex; }
                finally { context.ExitThread(); }
            };
            //await の続きが画面のスレッドに戻るように(画面ではフォームを作ったときに入る)
            SynchronizationContext before = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            answering.Start();
            starting.Start();
            // Blocks here, pumping messages for both timers and the awaited split, until
            // ExitThread is called.
            Application.Run(context);
            SynchronizationContext.SetSynchronizationContext(before);

            if (error != null)
            {
                // Rethrown on the test thread so a failure inside the split fails the test.
                throw error;
            }
            return shown;
        }
    }
}
