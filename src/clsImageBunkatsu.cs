/*
 * Cuts each picture in a list into tiles and writes them either as separate files or as entries in
 * one zip. The tile size, split mode, numbering direction, naming, output folder, zip choice and
 * image format are read from clsINI and summed up in a confirmation dialog. Only if the user
 * answers Yes is each file processed in turn. clsThumbnail supplies each picture's Exif
 * orientation, which decides whether the sizes swap and whether the bitmap is turned upright
 * before cutting; it also saves the tiles. A static cancel flag, checked before and after each
 * picture, lets another caller stop the run. Progress goes out through statusCallback.
 */
namespace 画像を一括で分割するソフト
{
    class clsImageBunkatsu
    {
        /// <summary>
        /// Static, so the flag is shared by every instance. Setting it through one instance stops a
        /// run started by another.
        /// </summary>
        private static bool process_cancel_flg = false;  //処理を中断するときtrue

        public bool Get_Process_cancel_flg()
        {
            return process_cancel_flg;
        }

        public void Set_Process_cancel_flg(bool flg)
        {
            process_cancel_flg = flg;
        }


        //--------------------------------------------------------
        // ■　結合または分割して画像を出力
        //--------------------------------------------------------
        public async Task Output_Image_Chopping(string[] All_FileName, string Output_Path, string SaveFileC_TrueName, Action<string> statusCallback)
        {
            //エラー箇所記録用
            string err_string = "start/" + All_FileName.Length.ToString();

            // If the flag is already set when the call starts, nothing is read or written. The
            // flag stays set, because only a confirmed run clears it.
            if (Get_Process_cancel_flg() == true)
            {
                MessageBox.Show("処理を中断しました。");
                return;
            }

            //画像の分割開始
            try
            {
                //ファイル数の格納
                int AllFileCount = All_FileName.Length;

                // A selection over 1000 rejects the whole batch; it does not process the first
                // 1000.
                if(AllFileCount > 1000)
                {
                    MessageBox.Show("分割候補画像の選択数が、1000項目を上回っています。" + "\r\n" +
                                    "1000項目以下の選択としてください。"
                                    , "上限を超えました");
                    return;
                }

                //iniファイルから設定の値
                clsINI cs = new clsINI();

                //レジストリに保存した設定情報
                int txt_input_yokohaba = int.Parse(cs.load_int_data("txt_input_yokohaba", 640.ToString()));
                // Stored settings are parsed as numbers. A missing key falls back to 640 px wide
                // and 480 px high. A non-numeric value throws, and the outer catch ends the run
                // with its error dialog.
                int num_input_takasa = int.Parse(cs.load_int_data("num_input_takasa", 480.ToString()));
                // The default mode is 3. Mode 0 cuts by width, 1 by height, 2 by both, 3 into
                // four, 4 top and bottom, 5 left and right. Any other value keeps the width
                // wording here, but it matches no case in the tile-size switch, so the 300×400
                // fallback applies.
                byte thumbnail_type_Flg = byte.Parse(cs.load_int_data("rdio_thumbnail_type_Flg", 3.ToString()));  //作成する画像の形式取得

                //分割にあたっての条件を作成(回転検知の前)
                string thumbnail_type_str = "◆幅を" + txt_input_yokohaba.ToString() + "pxに指定して分割";  //デフォルトは幅で固定
                // Mode 0 has no case because the width wording set just above is already its text.
                switch (thumbnail_type_Flg)
                {
                    case 1: thumbnail_type_str = "◆高さを" + num_input_takasa.ToString() + "pxに指定して分割"; break;
                    case 2: thumbnail_type_str = "◆幅を" + txt_input_yokohaba.ToString() + "px 高さを" + num_input_takasa.ToString() + "pxに指定して分割"; break;
                    case 3: thumbnail_type_str = "◆田の字に四分割"; break;
                    case 4: thumbnail_type_str = "◆上下に二分割"; break;
                    case 5: thumbnail_type_str = "◆左右に二分割"; break;
                }

                //縦横とインデックス番号の増減方向
                thumbnail_type_str += "\r\n";
                // In the index table below, 0 numbers tiles along rows and any other value numbers
                // them down columns.
                int rdio_output_idx_add_Flg = byte.Parse(cs.load_int_data("rdio_output_idx_add_Flg", 0.ToString()));
                if(rdio_output_idx_add_Flg == 1)
                {
                    thumbnail_type_str += "◆縦方向にインデックス番号が増加する";
                }
                else
                {
                    thumbnail_type_str += "◆横方向にインデックス番号が増加する";
                }

                //ファイル名の付け方
                thumbnail_type_str += "\r\n";
                // Example for SaveFileC_TrueName "s", source "photo.jpg", tile index 2 and PNG
                // output: 1 gives "sphoto[2].png", 2 gives "s4[2].png" for the fourth picture, and
                // anything else gives "photos[2].png".
                int output_filename_Flg = byte.Parse(cs.load_int_data("output_filename_Flg", 0.ToString()));  //分割後画像名の作成方法
                switch (output_filename_Flg)
                {
                    case 1: thumbnail_type_str += "◆分割後のファイル名先頭に付加する"; break;
                    case 2: thumbnail_type_str += "◆分割後の新しいファイル名とし連番にする"; break;
                    default: thumbnail_type_str += "◆分割後のファイル名末尾に付加する"; break;
                }

                //分割後の出力先にフォルダを作ってまとめるよりどうか
                int output_folder_Flg = int.Parse(cs.load_int_data("output_folder_Flg", 1.ToString()));
                // With 1, the default, tiles go into a subfolder named SaveFileC_TrueName. If it
                // exists, name[0], name[1] and so on are tried; with "a" and "a[0]" present the
                // result is "a[1]". The folder itself is only created when the first tile is
                // saved.
                if(output_folder_Flg == 1)
                {
                    //出力先に同名フォルダがない場合
                    int i = 0;
                    string tmp = System.IO.Path.Combine(Output_Path, SaveFileC_TrueName);
                    while(System.IO.Directory.Exists(tmp) == true)
                    {
                        tmp = System.IO.Path.Combine(Output_Path, SaveFileC_TrueName + "[" + i.ToString() + "]");
                        i++;
                    }

                    Output_Path = tmp;
                }

                //出力先ディレクトリ
                thumbnail_type_str += "\r\n◆出力先:" + Output_Path;

                //出力形式がzipの場合
                string output_zip_name = "";
                // The zip name is chosen the same way, inside the Output_Path just settled. For
                // example, if "x.zip" exists the result is "x[0].zip". The file is only created
                // when the first tile is written to it.
                int output_zip_Flg = int.Parse(cs.load_int_data("output_zip_Flg", 0.ToString()));
                if (output_zip_Flg == 1)
                {
                    //出力するzipファイル名(重複回避)
                    thumbnail_type_str += "\r\n　　※zipにまとめて出力";

                    //zipファイル名を決める
                    int i = 0;
                    string tmp = System.IO.Path.Combine(Output_Path, SaveFileC_TrueName + ".zip");
                    while (System.IO.File.Exists(tmp) == true)
                    {
                        tmp = System.IO.Path.Combine(Output_Path, SaveFileC_TrueName + "[" + i.ToString() + "].zip");
                        i++;
                    }
                    output_zip_name = tmp;
                }

                //作成した分割後の画像のパス
                List<string> output_paths = new List<string>();
                output_paths.Clear();   //分割後の画像のパスのリストもクリアする

                //分割後の画像のフォーマットを決める
                string ext_str = ".jpg";  //デフォルトはjpg
                // 0 or any unlisted value keeps JPEG.
                int rdio_output_export = int.Parse(cs.load_int_data("rdio_output_export", 0.ToString()));  //作成する画像の形式取得
                if (rdio_output_export == 1)
                {
                    ext_str = ".png";
                }
                else if (rdio_output_export == 2)
                {
                    ext_str = ".webp";
                }
                else if (rdio_output_export == 3)
                {
                    ext_str = ".bmp";
                }

                //出力形式
                thumbnail_type_str += "\r\n◆出力形式:" + ext_str.Replace(".", "").ToUpper();
                
                //作成した画像の数を計測する
                int Make_resize_image_Count = 0;

                // Nothing is written unless the user answers Yes. No returns without a finish
                // message and leaves the cancel flag alone.
                if (MessageBox.Show(thumbnail_type_str + "\r\n\r\n" +
                                    "を開始しますか？" + "\r\n" +
                                    "画像数:" + AllFileCount.ToString(), "画像の分割処理の開始確認", 
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    statusCallback?.Invoke("分割画像作成準備中...");
                    // Each short delay returns control to the awaiting caller, giving the new
                    // status text a chance to appear before the next heavy step.
                    await Task.Delay(10);

                    //エラー箇所記録用
                    err_string = "本編" + AllFileCount.ToString();

                    //処理計測
                    System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                    sw.Start();

                    //エラー箇所記録用
                    err_string = "ファイル数の配列を作成";
                    
                    //最終ページのパス
                    string last_page_filepath = "";

                    clsThumbnail clsth = new clsThumbnail();

                    //分割できなかった画像の数
                    int err_count = 0;

                    foreach(string ImageFileName in All_FileName)
                    {
                        // Make_resize_image_Count counts pictures already passed, failed ones
                        // included, so "3/10" means three pictures are done.
                        statusCallback?.Invoke(thumbnail_type_str + "\r\n\r\n" + Make_resize_image_Count.ToString() + "/" + AllFileCount.ToString() + "枚目分割中...");
                        await Task.Delay(10);

                        //エラー箇所記録用
                        err_string = "回転フラグの格納";
                        
                        // Stays 0 when reading Exif throws, so that picture is cut exactly as
                        // stored.
                        short exif_flg = 0;

                        try
                        {
                            //現在画像のExif格納
                            exif_flg = clsth.get_Exif_info(ImageFileName);
                        }
                        catch { }

                        //エラー箇所記録用
                        err_string = "元画像サイズ取得";

                        //分割するサイズ
                        int img_w = 50;
                        int img_h = 50;

                        // Only the size is read here. This load is outside the per-picture try, so
                        // a file that cannot be opened as an image ends the whole run in the outer
                        // catch.
                        using (System.Drawing.Image img = System.Drawing.Image.FromFile(ImageFileName))
                        {
                            img_w = img.Width;
                            img_h = img.Height;
                        }

                        //縦横が90度回転して格納されるとき
                        if (exif_flg == 6 || exif_flg == 8)
                        {
                            //90度回転
                            int ex_tmp = img_w;
                            // Orientation codes 6 and 8 mean the stored picture is a quarter turn
                            // off. The sizes are swapped to match the bitmap that bmp_rotate will
                            // produce.
                            img_w = img_h;
                            img_h = ex_tmp;
                        }

                        //それぞれの分割後のサイズ
                        int chop_span_w = 300;
                        // These values remain only when the mode matches no case below.
                        int chop_span_h = 400;

                        switch (thumbnail_type_Flg)
                        {
                            // Modes 0 and 1 take the picture's full other side, giving a single
                            // row or column of tiles.
                            case 0: chop_span_w = txt_input_yokohaba; chop_span_h = img_h; break;
                            case 1: chop_span_w = img_w; chop_span_h = num_input_takasa; break;
                            case 2: chop_span_w = txt_input_yokohaba; chop_span_h = num_input_takasa; break;
                            // Each half is rounded up, so two tiles always cover the side. A width
                            // of 101 gives a span of 51 and tiles of 51 and 50; a width of 100
                            // gives 50 and 50 with no remainder.
                            case 3:
                                //田の字の場合
                                if (img_w % 2 == 1)
                                {
                                    //もし半分のところが奇数であれば繰り上げ
                                    chop_span_w = img_w / 2 + 1;
                                }
                                else
                                {
                                    //偶数であればそのまま
                                    chop_span_w = img_w / 2;
                                }


                                //タテの場合
                                if (img_h % 2 == 1)
                                {
                                    //もし半分のところが奇数であれば繰り上げ
                                    chop_span_h = img_h / 2 + 1;
                                }
                                else
                                {
                                    //偶数であればそのまま
                                    chop_span_h = img_h / 2;
                                }
                                break;

                            case 4:
                                //上下に２分割
                                chop_span_w = img_w;

                                if (img_h % 2 == 1)
                                {
                                    chop_span_h = img_h / 2 + 1;
                                }
                                else
                                {
                                    chop_span_h = img_h / 2;
                                }
                                break;

                            case 5:
                                //左右に２分割
                                if (img_w % 2 == 1)
                                {
                                    chop_span_w = img_w / 2 + 1;
                                }
                                else
                                {
                                    chop_span_w = img_w / 2;
                                }

                                chop_span_h = img_h;
                                break;
                        }

                        //それぞれの分割後のあまり
                        int last_span_w = img_w % chop_span_w;
                        // The remainders size the last partial column and row; a remainder of 0
                        // means no partial tile. For example, width 1000 and span 300 give three
                        // full columns and a remainder of 100. A stored size of 0 makes these
                        // divisions throw, which ends the run in the outer catch.
                        int last_span_h = img_h % chop_span_h;
                        
                        //エラー箇所記録用
                        err_string = "描画開始";

                        //いずれの分割編集でも実行するもの
                        if (Get_Process_cancel_flg() == true)
                        {
                            // Checked before the bitmap is opened, so a cancel leaves this picture
                            // unprocessed and uncounted.
                            break;
                        }

                        System.Drawing.Bitmap? bmp_main = null;

                        try
                        {
                            //エラー箇所記録用
                            err_string = "分割画像の取得";

                            // The whole file is copied into memory before the FileStream closes,
                            // so the source file is released at the end of this block.
                            using (System.IO.FileStream fs = new System.IO.FileStream(ImageFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                            {
                                // GDI+ は画像を使う間ずっとストリームを読むので、閉じないメモリ上の写しから作る
                                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                                fs.CopyTo(ms);
                                bmp_main = new System.Drawing.Bitmap(ms);
                            }

                            // DrawImage with only a position sizes the image by its resolution.
                            // Forcing 96 DPI makes the tiles copy pixel for pixel whatever DPI the
                            // file declares.
                            bmp_main.SetResolution(96f, 96f);

                            //回転が検知された時、正しい向きに回転させる
                            if (exif_flg != 0 && exif_flg != 1)
                            {
                                // Codes 0 and 1 skip rotation. Other codes go to bmp_rotate, which
                                // draws onto a new canvas whose sides are swapped for 6 and 8,
                                // matching the size swap above.
                                System.Drawing.Bitmap bmp_before = bmp_main;
                                bmp_main = clsth.bmp_rotate(bmp_main, exif_flg);

                                //回転前の画像を解放する(回転に失敗した時は同じ画像が返る)
                                if (bmp_main != bmp_before)
                                {
                                    bmp_before.Dispose();
                                }
                            }

                            if (bmp_main != null)
                            {
                                int cnt = 0;

                                //将来的なiniファイルの編集に使う2次元配列作成
                                int x_max = bmp_main.Width / chop_span_w;
                                // x_max is the last column index. Width 1000 with span 300 gives
                                // 3, with columns 0–3 and the last 100 px wide. Width 900 gives 3,
                                // which the decrement lowers to 2 because there is no partial
                                // column. y_max follows the same rule.
                                if (bmp_main.Width % chop_span_w == 0)
                                {
                                    x_max--;
                                }

                                int y_max = bmp_main.Height / chop_span_h;
                                if (bmp_main.Height % chop_span_h == 0)
                                {
                                    y_max--;
                                }

                                //分割後画像のインデックス
                                int[,] chopped_idx = new int[x_max + 1, y_max + 1];

                                //横方向にインデックス番号が増加する
                                if (rdio_output_idx_add_Flg == 0)
                                {
                                    // With 3 columns and 2 rows, row order gives 0, 1, 2 across
                                    // the top and 3, 4, 5 below. Column order gives 0, 1 down the
                                    // first column, 2, 3 down the second, and so on.
                                    for (int y = 0; y <= y_max; y++)
                                    {
                                        for (int x = 0; x <= x_max; x++)
                                        {
                                            chopped_idx[x, y] = cnt;
                                            cnt++;
                                        }
                                    }
                                }
                                else
                                {
                                    for (int x = 0; x <= x_max; x++)
                                    {
                                        for (int y = 0; y <= y_max; y++)
                                        {
                                            chopped_idx[x, y] = cnt;
                                            cnt++;
                                        }
                                    }
                                }

                                //繰り返し
                                cnt = 0;

                                // The loop runs to Height / span inclusive, one pass beyond the
                                // full rows. That last pass either cuts the remainder row or
                                // breaks when the height divides evenly, which matches y_max.
                                for (int h = 0; h <= bmp_main.Height / chop_span_h; h++)
                                {
                                    int kiritori_height = chop_span_h;
                                    if (bmp_main.Height >= chop_span_h * (h + 1))
                                    {
                                        //残り領域で処理
                                        kiritori_height = chop_span_h;
                                    }
                                    else
                                    {
                                        //残り範囲をそのまま処理
                                        if (last_span_h <= 0)
                                        {
                                            break;
                                        }

                                        kiritori_height = last_span_h;
                                    }

                                    // Like the row loop, but this break exits only the column
                                    // loop, so the next row still runs.
                                    for (int w = 0; w <= bmp_main.Width / chop_span_w; w++)
                                    {
                                        int kiritori_width = chop_span_w;
                                        if (bmp_main.Width >= chop_span_w * (w + 1))
                                        {
                                            //残り領域で処理
                                            kiritori_width = chop_span_w;
                                        }
                                        else
                                        {
                                            //残り範囲をそのまま処理
                                            if (last_span_w <= 0)
                                            {
                                                break;
                                            }

                                            kiritori_width = last_span_w;
                                        }

                                        using Bitmap Haikei = new(kiritori_width, kiritori_height);
                                        // Drawing the whole picture at a negative offset puts the
                                        // wanted tile at the canvas origin, and everything outside
                                        // the canvas is clipped. With spans 300×400, tile w=1, h=2
                                        // is drawn at (-300, -800).
                                        using (System.Drawing.Graphics gr = System.Drawing.Graphics.FromImage(Haikei))
                                        {
                                            //サイズ変更時の画質を調整する
                                            gr.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                                            gr.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                                            // Pixel units make the offsets passed to DrawImage
                                            // count in pixels.
                                            gr.PageUnit = System.Drawing.GraphicsUnit.Pixel;

                                            gr.DrawImage(bmp_main, w * -1 * chop_span_w, h * -1 * chop_span_h);
                                        }

                                        if (Haikei != null)
                                        {
                                            //エラー箇所記録用
                                            err_string = "画像の保存2";
                                            statusCallback?.Invoke(Make_resize_image_Count.ToString() + "/" + AllFileCount.ToString() + "枚目" + w.ToString() + "-" + h.ToString() + "分割中...");
                                            await Task.Delay(10);

                                            // The output folder is created only when a tile is
                                            // about to be written, so a run that writes no tile
                                            // leaves no folder.
                                            if (System.IO.Directory.Exists(Output_Path) == false)
                                            {
                                                System.IO.Directory.CreateDirectory(Output_Path);
                                            }

                                            cnt++;

                                            //エラー箇所記録用
                                            err_string = "画像の保存3";

                                            //zipにまとめない場合は、ひとつひとつ保存
                                            if (output_zip_Flg == 0)
                                            {
                                                switch (output_filename_Flg)
                                                {
                                                    //分割後の画像名をわかりやすく置き換える
                                                    case 1:
                                                        last_page_filepath = System.IO.Path.Combine(Output_Path, SaveFileC_TrueName + System.IO.Path.GetFileNameWithoutExtension(ImageFileName) + "[" + chopped_idx[w, h].ToString() + "]" + ext_str);
                                                        break;

                                                    //すべてのファイルを連番にして格納する場合
                                                    case 2:
                                                        last_page_filepath = System.IO.Path.Combine(Output_Path, SaveFileC_TrueName + (Make_resize_image_Count + 1).ToString() + "[" + chopped_idx[w, h].ToString() + "]" + ext_str);
                                                        break;

                                                    //デフォルト-通常同様に末尾に、表示順を付加する
                                                    default:
                                                        last_page_filepath = System.IO.Path.Combine(Output_Path, System.IO.Path.GetFileNameWithoutExtension(ImageFileName) + SaveFileC_TrueName + "[" + chopped_idx[w, h].ToString() + "]" + ext_str);
                                                        break;
                                                }

                                                // A failed write throws, so this picture counts as
                                                // not split and the path is not recorded.
                                                await clsth.bitmap_save(Haikei, last_page_filepath, true);

                                                //経路一覧
                                                output_paths.Add(last_page_filepath);
                                            }
                                            else
                                            {
                                                //zipにまとめる場合は、上書きコピーを使う
                                                switch (output_filename_Flg)
                                                {
                                                    //分割後の画像名をわかりやすく置き換える
                                                    case 1:
                                                        // Inside the zip, entries are bare names without a
                                                        // folder, following the same three naming rules.
                                                        last_page_filepath = SaveFileC_TrueName + System.IO.Path.GetFileNameWithoutExtension(ImageFileName) + "[" + chopped_idx[w, h].ToString() + "]" + ext_str;
                                                        break;

                                                    //すべてのファイルを連番にして格納する場合
                                                    case 2:
                                                        last_page_filepath = SaveFileC_TrueName + (Make_resize_image_Count + 1).ToString() + "[" + chopped_idx[w, h].ToString() + "]" + ext_str;
                                                        break;

                                                    //デフォルト-通常同様に末尾に、表示順を付加する
                                                    default:
                                                        last_page_filepath = System.IO.Path.GetFileNameWithoutExtension(ImageFileName) + SaveFileC_TrueName + "[" + chopped_idx[w, h].ToString() + "]" + ext_str;
                                                        break;
                                                }
                                                
                                                // The archive is opened in Update mode and closed
                                                // again for each tile, so every tile is committed
                                                // before the next one. OpenOrCreate makes the zip on
                                                // the first tile.
                                                using (System.IO.FileStream zipFileToOpen = new System.IO.FileStream(output_zip_name, System.IO.FileMode.OpenOrCreate))
                                                {
                                                    using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(zipFileToOpen, System.IO.Compression.ZipArchiveMode.Update))
                                                    {
                                                        using (Stream writer = archive.CreateEntry(last_page_filepath, System.IO.Compression.CompressionLevel.Optimal).Open())
                                                        {
                                                            // Uses bitmap_save's extension-to-encoder mapping
                                                            // for the extensions that ext_str can hold.
                                                            if (System.IO.Path.GetExtension(last_page_filepath).ToLower() == ".jpg" || System.IO.Path.GetExtension(last_page_filepath).ToLower() == ".tmp")
                                                            {
                                                                Haikei.Save(writer, System.Drawing.Imaging.ImageFormat.Jpeg);
                                                            }
                                                            else if (System.IO.Path.GetExtension(last_page_filepath).ToLower() == ".png")
                                                            {
                                                                Haikei.Save(writer, System.Drawing.Imaging.ImageFormat.Png);
                                                            }
                                                            else if (System.IO.Path.GetExtension(last_page_filepath).ToLower() == ".bmp")
                                                            {
                                                                Haikei.Save(writer, System.Drawing.Imaging.ImageFormat.Bmp);
                                                            }
                                                            else if (System.IO.Path.GetExtension(last_page_filepath).ToLower() == ".webp")
                                                            {
                                                                clsth.webp_save(Haikei, writer);
                                                            }
                                                            else
                                                            {
                                                                Haikei.Save(writer, System.Drawing.Imaging.ImageFormat.Gif);
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                        }
                                    }
                                }
                            }

                            //分割編集への配慮
                            if (bmp_main != null)
                            {
                                // Each picture's bitmap is disposed before the next picture is
                                // opened.
                                bmp_main.Dispose();
                            }

                            bmp_main = null;
                        }
                        catch
                        {
                            // A failure while cutting or saving counts this picture as an error
                            // and moves on to the next one. Tiles already written for it are kept.
                            bmp_main?.Dispose();
                            err_count++;
                        }

                        // A cancel that arrives during a picture takes effect only after all of
                        // its tiles are written, and that picture is left out of the count.
                        if (Get_Process_cancel_flg() == true)
                        {
                            break;
                        }

                        //作成した画像のカウントをする
                        Make_resize_image_Count++;
                    }
                    
                    //処理計測
                    sw.Stop();

                    //メモリの開放
                    sw = null;

                    // A cancel takes priority over the error count when choosing the final
                    // message.
                    if (Get_Process_cancel_flg() == true)
                    {
                        try
                        {
                            MessageBox.Show("画像の分割処理が中断されました。", "処理完了");
                        }
                        catch
                        {
                            
                        }
                    }
                    else if (err_count > 0)
                    {
                        MessageBox.Show("画像の分割処理が終わりましたが、" + err_count.ToString() + "枚の画像は分割できませんでした。", "処理完了");
                    }
                    else
                    {
                        MessageBox.Show("画像の分割処理が、すべて終わりました。", "処理完了");
                    }

                    // Reached only when a confirmed run finishes without an exception. An
                    // exception goes to the outer catch and leaves the flag as it was.
                    Set_Process_cancel_flg(false);
                }
            }
            catch(Exception ex)
            {
                // Catches what the per-picture try does not: bad settings, an unreadable image
                // during the size read, or a zero span. The whole run stops, and err_string shows
                // the last stage reached.
                MessageBox.Show("※else_Err！※" + ex.Message + "※" + Environment.NewLine + err_string, "エラー");
            }
        }
    }
}
