/*
 * Builds the main window in code: a file picker, width and height boxes, radio groups and check
 * boxes for the split settings, and start and cancel buttons. Every setting control takes its
 * starting value from clsINI under its own key and writes back on each change, so the stored file
 * always holds the latest choice and the next window opens with it. The start button asks for an
 * output path, then passes the picked files, that path's folder and its name without extension to
 * clsImageBunkatsu.Output_Image_Chopping, showing its status strings in the label.
 */
namespace 画像を一括で分割するソフト
{
    /// <summary>
    /// メイン画面。分割する画像を選び、分割の設定を iniファイルに保存して、clsImageBunkatsu で分割する。
    /// </summary>
    class Form1 : Form
    {
        //iniファイルの読み書き
        private clsINI cs = new clsINI();

        //分割する画像のパス
        private string[] All_FileName = new string[0];

        /// <summary>
        /// Every control is appended to this top-down panel in the order the constructor and the
        /// Add_ helpers run, so call order sets the screen layout.
        /// </summary>
        private FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true };
        private ListBox lst_files = new ListBox { Width = 340, Height = 150, HorizontalScrollbar = true };
        private Button btn_start = new Button { Text = "分割開始", AutoSize = true };
        private Button btn_cancel = new Button { Text = "中断", AutoSize = true, Enabled = false };
        private Label lbl_status = new Label { AutoSize = true };

        //分割の設定(名前は iniファイルのキー)
        internal NumericUpDown txt_input_yokohaba;
        internal NumericUpDown num_input_takasa;
        internal GroupBox rdio_thumbnail_type_Flg;
        internal GroupBox rdio_output_idx_add_Flg;
        internal GroupBox output_filename_Flg;
        internal CheckBox output_folder_Flg;
        internal CheckBox output_zip_Flg;
        internal GroupBox rdio_output_export;

        public Form1()
        {
            Text = "画像を一括で分割するソフト";
            ClientSize = new Size(760, 600);
            Controls.Add(panel);

            Button btn_select = new Button { Text = "画像を選択...", AutoSize = true };
            btn_select.Click += btn_select_Click;
            panel.Controls.Add(btn_select);
            panel.Controls.Add(lst_files);

            txt_input_yokohaba = Add_Size("幅(px)", "txt_input_yokohaba", 640);
            num_input_takasa = Add_Size("高さ(px)", "num_input_takasa", 480);

            rdio_thumbnail_type_Flg = Add_Radio_Group("分割方法", "rdio_thumbnail_type_Flg", 3,
                "幅を指定して分割", "高さを指定して分割", "幅と高さを指定して分割", "田の字に四分割", "上下に二分割", "左右に二分割");
            rdio_output_idx_add_Flg = Add_Radio_Group("インデックス番号", "rdio_output_idx_add_Flg", 0,
                "横方向にインデックス番号が増加する", "縦方向にインデックス番号が増加する");
            output_filename_Flg = Add_Radio_Group("ファイル名", "output_filename_Flg", 0,
                "分割後のファイル名末尾に付加する", "分割後のファイル名先頭に付加する", "分割後の新しいファイル名とし連番にする");

            output_folder_Flg = Add_Check("出力先にフォルダを作ってまとめる", "output_folder_Flg", 1);
            output_zip_Flg = Add_Check("zipにまとめて出力", "output_zip_Flg", 0);

            rdio_output_export = Add_Radio_Group("出力形式", "rdio_output_export", 0, "JPG", "PNG", "WEBP", "BMP");

            btn_start.Click += btn_start_Click;
            // Cancel goes through a fresh clsImageBunkatsu rather than the running one; the cancel
            // test relies on a flag set through one instance stopping a run started by another.
            btn_cancel.Click += (s, e) => new clsImageBunkatsu().Set_Process_cancel_flg(true);
            panel.Controls.Add(btn_start);
            panel.Controls.Add(btn_cancel);
            panel.Controls.Add(lbl_status);
        }

        //幅・高さの入力欄(min_w_size ～ max_w_size)
        private NumericUpDown Add_Size(string title, string key, int defaultValue)
        {
            // Value must fall within Minimum..Maximum, so a stored number outside that range, or
            // text int.Parse cannot read, throws here while the form is being built.
            NumericUpDown num = new NumericUpDown { Minimum = cs.min_w_size, Maximum = cs.max_w_size };
            num.Value = int.Parse(cs.load_int_data(key, defaultValue.ToString()));
            // The handler is attached only after the stored value is set, so loading does not
            // write the same value back; the cast drops any fraction before saving.
            num.ValueChanged += (s, e) => cs.save_int_data(key, ((int)num.Value).ToString());

            panel.Controls.Add(new Label { Text = title, AutoSize = true });
            panel.Controls.Add(num);
            return num;
        }

        //ラジオボタンのグループ。選んだ番号を保存する
        private GroupBox Add_Radio_Group(string title, string key, int defaultValue, params string[] texts)
        {
            // A stored index outside 0..texts.Length-1 leaves every button unchecked, and nothing
            // is saved until the user picks one.
            int selected = int.Parse(cs.load_int_data(key, defaultValue.ToString()));
            GroupBox gb = new GroupBox { Text = title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            // The buttons sit in this inner panel, so they are reached through the group's first
            // child control.
            FlowLayoutPanel fp = new FlowLayoutPanel { Location = new Point(6, 18), FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };

            for (int i = 0; i < texts.Length; i++)
            {
                // A copy per pass is needed because the for loop's i is one variable shared by all
                // handlers; capturing it would save texts.Length for every button.
                string idx = i.ToString();
                RadioButton rb = new RadioButton { Text = texts[i], AutoSize = true, Checked = i == selected };
                rb.CheckedChanged += (s, e) =>
                {
                    // CheckedChanged also fires for the button losing its check, so saving only
                    // when Checked keeps the newly picked index instead of the old one.
                    if (rb.Checked)
                    {
                        cs.save_int_data(key, idx);
                    }
                };
                fp.Controls.Add(rb);
            }

            gb.Controls.Add(fp);
            panel.Controls.Add(gb);
            return gb;
        }

        //チェックボックス。オンで1、オフで0を保存する
        private CheckBox Add_Check(string title, string key, int defaultValue)
        {
            CheckBox chk = new CheckBox { Text = title, AutoSize = true };
            // Only the exact string "1" counts as on; any other stored text reads as off.
            chk.Checked = cs.load_int_data(key, defaultValue.ToString()) == "1";
            chk.CheckedChanged += (s, e) => cs.save_int_data(key, chk.Checked ? "1" : "0");

            panel.Controls.Add(chk);
            return chk;
        }

        //分割する画像を選ぶ
        private void btn_select_Click(object sender, EventArgs e)
        {
            using OpenFileDialog ofd = new OpenFileDialog
            {
                Multiselect = true,
                Filter = "画像ファイル|*.jpg;*.jpeg;*.png;*.bmp;*.gif|すべてのファイル|*.*"
            };

            if (ofd.ShowDialog(this) == DialogResult.OK)
            {
                // A new pick replaces the earlier list rather than adding to it; cancelling the
                // dialog keeps the previous selection.
                All_FileName = ofd.FileNames;
                lst_files.Items.Clear();
                lst_files.Items.AddRange(All_FileName);
            }
        }

        //出力先と名前を決めて分割する
        private async void btn_start_Click(object sender, EventArgs e)
        {
            using SaveFileDialog sfd = new SaveFileDialog { Title = "出力先と名前" };
            if (sfd.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            // Disabled across the whole await so a second click cannot start a parallel run, while
            // the await keeps the window responsive.
            btn_start.Enabled = false;
            btn_cancel.Enabled = true;

            // All_FileName is an empty array until files are picked. The chosen path is split into
            // folder and base name, e.g. out\Run.png gives out and Run; the extension is dropped.
            await new clsImageBunkatsu().Output_Image_Chopping(All_FileName,
                System.IO.Path.GetDirectoryName(sfd.FileName), System.IO.Path.GetFileNameWithoutExtension(sfd.FileName),
                status => lbl_status.Text = status);

            btn_start.Enabled = true;
            btn_cancel.Enabled = false;
        }
    }
}
