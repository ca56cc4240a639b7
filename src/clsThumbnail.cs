/*
 * Image helpers used by the splitter: reading the Exif orientation from the first bytes of a JPEG,
 * turning a bitmap upright to match, and saving a bitmap in a format chosen by extension. The code
 * from get_Exif_info feeds bmp_rotate. bitmap_save writes files and hands WebP to webp_save, which
 * the zip path also calls directly with an entry stream. Rotation failures return the input bitmap
 * unchanged. Save failures delete the partly written file and rethrow.
 */
using System;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Microsoft.VisualBasic;
using System.Data;
using System.Windows.Forms;

namespace 画像を一括で分割するソフト
{
    class clsThumbnail
    {
        /// <summary>
        /// There is no await inside, so the whole save runs before the returned task completes. An
        /// exception is carried by that task and rethrown where it is awaited.
        /// </summary>
        public async Task bitmap_save(Bitmap bitmap, string filePath, bool SendBroadcast_flg)
        {
            try
            {
                //ディレクトリが無ければ作成する
                if (Directory.Exists(Path.GetDirectoryName(filePath)) == false)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                }

                // A zero-size bitmap writes nothing, and no file is created.
                if (bitmap.Width > 0 && bitmap.Height > 0)
                {
                    //内部保存領域に保存（ローカル領域にファイル作成）
                    using FileStream fs = System.IO.File.Create(filePath);

                    // Extensions match case-insensitively. ".tmp" and ".jpeg" both map to JPEG,
                    // and an extension not listed is written as GIF.
                    ImageFormat format;
                    //特定の拡張子によってサムネイルの生成タイプを変化
                    if (Path.GetExtension(filePath).ToLower() == ".jpg" || Path.GetExtension(filePath).ToLower() == ".jpeg" || Path.GetExtension(filePath).ToLower() == ".tmp")
                    {
                        format = ImageFormat.Jpeg;
                    }
                    else if (Path.GetExtension(filePath).ToLower() == ".png")
                    {
                        format = ImageFormat.Png;
                    }
                    else if (Path.GetExtension(filePath).ToLower() == ".bmp")
                    {
                        format = ImageFormat.Bmp;
                    }
                    else if (Path.GetExtension(filePath).ToLower() == ".tif")
                    {
                        format = ImageFormat.Tiff;
                    }
                    else if (Path.GetExtension(filePath).ToLower() == ".webp")
                    {
                        // GDI+ にはWebPのエンコーダーが無いので、SkiaSharpで書き出す
                        webp_save(bitmap, fs);
                        // Returning inside the using scope still disposes fs, so the WebP file is
                        // closed.
                        return;
                    }
                    else
                    {
                        // gif形式で生成
                        format = ImageFormat.Gif;
                    }

                    bitmap.Save(fs, format);
                    fs.Close();
                }
            }
            catch
            {
                // 保存に失敗した時は、途中までのファイルを残さずに呼び出し元へ知らせる
                if (File.Exists(filePath))
                {
                    // Deleting and rethrowing means a caller never sees a half-written file at
                    // filePath. The plain throw keeps the original stack trace.
                    File.Delete(filePath);
                }
                throw;
            }
        }

        //--------------------------------------------------------
        // ■　WebP形式で書き出す（品質100は可逆圧縮）
        //--------------------------------------------------------
        public void webp_save(Bitmap bitmap, Stream stream)
        {
            using MemoryStream ms = new MemoryStream();
            // The bitmap is passed to SkiaSharp as lossless PNG bytes, so the pixels reach the
            // WebP encoder unchanged.
            bitmap.Save(ms, ImageFormat.Png);
            ms.Position = 0;
            using SkiaSharp.SKBitmap sk_bitmap = SkiaSharp.SKBitmap.Decode(ms);
            sk_bitmap.Encode(stream, SkiaSharp.SKEncodedImageFormat.Webp, 100);
        }

        //--------------------------------------------------------
        // ■　回転検知後、時計回りに回転させる
        //--------------------------------------------------------
        public Bitmap bmp_rotate(Bitmap bmp, int rotate)
        {
            try
            {
                //回転に用いる角度
                int rotate_deg = 0;

                // Only 3, 6 and 8 set an angle. Any other code that arrives, such as -1 from a
                // failed Exif read, leaves 0 degrees, and the result is an unrotated copy.
                switch (rotate)
                {
                    //180度回転
                    case 3: rotate_deg = 180; break;

                    //時計回りに90度回転
                    case 6: rotate_deg = 90; break;

                    //時計回りに270度回転(反時計回りに90度)
                    case 8: rotate_deg = 270; break;
                }

                //度数法からラジアンへと変換
                float rad = rotate_deg * (float)Math.PI / 180;

                //回転後のwidthを計算
                int w_new = (Int32)(Math.Abs(bmp.Width * Math.Cos(rad)) + Math.Abs(bmp.Height * Math.Sin(rad)));

                //回転後のheightを計算
                int h_new = (Int32)(Math.Abs(bmp.Width * Math.Sin(rad)) + Math.Abs(bmp.Height * Math.Cos(rad)));
                
                //回転後、「はみ出した部分」が生じてしまうので、キャンバスサイズを拡張
                Bitmap bmp_rotate = new Bitmap(w_new, h_new);

                // The canvas is the rotated bounding box. For 90° a 400×300 picture gives 300×400,
                // and for 180° the size stays 400×300. Drawing around the shared centre keeps the
                // turned picture inside it, and the white fill covers any gap.
                using (Graphics g = Graphics.FromImage(bmp_rotate))
                {
                    //背景を白に塗りつぶす
                    g.Clear(Color.White);

                    //画像の中心軸と、キャンバスの中心を一致
                    g.TranslateTransform(w_new/2f, h_new/2f);

                    //キャンバスを回転
                    g.RotateTransform(rotate_deg);

                    //キャンバスの原点（左上）を画像の中心軸へと移行して、画像を書き込む。
                    g.DrawImage(bmp, -(bmp.Width / 2f), -(bmp.Height / 2f));
                }

                // A new bitmap is returned. The caller owns it and must dispose the input
                // separately.
                return bmp_rotate;
            }
            catch
            {
                // On failure the same instance comes back, which the caller detects by reference
                // comparison.
                return bmp;
            }
        }

        //回転検知用
        public short get_Exif_info(string filename)
        {
            //----------------------------------------------------
            //　方針
            //----------------------------------------------------
            //　■　画像の先頭（ジャンク領域）を配列に格納する
            //
            //　■　その配列からExif情報を探す
            //
            //　■　Exif領域に回転のタグが見つかったらそれを格納する
            //
            //方向	        0		8		3               6
            //画像の見え方	■、	　□、	□、	　
            //                ─、	─、	─、	─
            //                　、	　、	　、	■
            //


            try
            {
                //先頭から読み込むデータサイズ
                int BytesLength = 1000;

                //Exif情報の他、回転情報が形成されないフォーマットの場合は終了する
                //画像の先頭を読み込み
                byte[] bitArray;

                short rotate = 0;

                // A null path or a missing file gives 0, meaning no rotation.
                if (filename != null)
                {
                    if (System.IO.File.Exists(filename))
                    {
                        using (System.IO.FileStream fileStream = new System.IO.FileStream(filename, FileMode.Open, FileAccess.Read))
                        {
                            using (BinaryReader br = new System.IO.BinaryReader(fileStream))
                            {
                                // Only the first 1000 bytes are read, or fewer for a short file.
                                // Any offset past the end throws into the inner catch.
                                bitArray = br.ReadBytes(BytesLength);
                                br.Close();
                            }

                            fileStream.Close();
                        }
                    }
                    else
                    {
                        return 0;
                    }
                }
                else
                {
                    return 0;
                }

                //Exifデータを取得
                try
                {
                    //JPEGの場合の最初の2バイトは0xffd8で決められています
                    if (bitArray[0] == 0xff && bitArray[1] == 0xd8)
                    {
                        // The APP1 marker is searched for only in the first 50 positions (1000 /
                        // 20).
                        for (int seek = 0; seek < (BytesLength / 20); seek++)
                        {
                            //次の2バイトは0xffe1です。
                            //これはアプリケーション1ブロック開始を示します。
                            if (bitArray[seek] == 0xff && bitArray[seek + 1] == 0xe1)
                            {
                                //2[バイト]に「ブロックの長さ」が入っています。その後にExif情報が入っています。
                                //5, 6, 7, 8バイト目には、"Exif"が入っていることを確認しておきましょう。
                                //'これは Photoshopなどで加工された TIFFファイルでは入っていません。

                                byte[] byte_buf = new byte[4];
                                // These four bytes come after the two-byte marker and the two-byte
                                // block length.
                                Array.Copy(bitArray, seek + 4, byte_buf, 0, byte_buf.Length);

                                //文字列Exif
                                if (System.Text.Encoding.UTF8.GetString(byte_buf) == "Exif")
                                {
                                    // 10 skips the 2-byte marker, the 2-byte length and the 6-byte
                                    // "Exif" header. The TIFF header starts here, and every offset
                                    // in the block counts from it.
                                    int base_add = seek + 10;   // +6 Exifヘッダ0x00 0x00 

                                    //9, 10バイト目にtiff情報が入っています。
                                    //'49 49 II : Intel形式 001010100100100のエンディアン形式とは逆
                                    //'4D 4D MM : Motorola形式
                                    Boolean little_endian_flg = false;

                                    //IIだったら
                                    if (bitArray[base_add] == 0x49 && bitArray[base_add + 1] == 0x49)
                                    { little_endian_flg = true; }

                                    //エンディアン形式
                                    byte_buf = new byte[4];
                                    // Bytes 4–7 of the TIFF header hold the offset to the first
                                    // entry directory. For Motorola order the bytes are reversed
                                    // because BitConverter reads them in the host's little-endian
                                    // order.
                                    Array.Copy(bitArray, base_add + 4, byte_buf, 0, byte_buf.Length);
                                    if (little_endian_flg == false)
                                    {
                                        Array.Reverse(byte_buf);
                                    }
                                    int base_offset = BitConverter.ToInt32(byte_buf, 0);
                                    base_add = base_add + base_offset;

                                    //Exif情報の位置を求める
                                    //N個の Exifタグ
                                    byte_buf = new byte[2];
                                    Array.Copy(bitArray, base_add, byte_buf, 0, byte_buf.Length);
                                    if (little_endian_flg == false)
                                    {
                                        Array.Reverse(byte_buf);
                                    }
                                    // Each directory entry is 12 bytes: tag 2, type 2, count 4,
                                    // value 4.
                                    Int16 exif_tag_count = BitConverter.ToInt16(byte_buf, 0);

                                    //Exif情報の開始位置を設定
                                    base_add = base_add + 2;

                                    //繰り返し

                                    for (int seek2 = base_add; seek2 < (base_add + 12 * exif_tag_count); seek2 = seek2 + 12)
                                    {
                                        //exifタグ　2バイト
                                        byte_buf = new byte[2];
                                        Array.Copy(bitArray, seek2, byte_buf, 0, byte_buf.Length);
                                        if (little_endian_flg == false)
                                        {
                                            Array.Reverse(byte_buf);
                                        }
                                        Int16 exif_tag = BitConverter.ToInt16(byte_buf, 0);

                                        // 274 is the Exif Orientation tag. After skipping the tag,
                                        // type and count, the first two value bytes hold the
                                        // orientation code, read in the same byte order.
                                        if (exif_tag == 274)
                                        {
                                            seek2 = seek2 + 2;

                                            //データ形式
                                            seek2 = seek2 + 2;

                                            //データ数
                                            seek2 = seek2 + 4;

                                            //デフォルトセットリスト数 2バイト
                                            Array.Copy(bitArray, seek2, byte_buf, 0, byte_buf.Length);
                                            if (little_endian_flg == false)
                                            {
                                                Array.Reverse(byte_buf);
                                            }
                                            rotate = BitConverter.ToInt16(byte_buf, 0);

                                            //数があるものまでループを抜ける
                                            break;
                                        }
                                    }

                                    // The search stops after the first Exif APP1 block, whether or
                                    // not an orientation was found.
                                    break;
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // -1 is not 0 or 1, so the splitter still sends the bitmap to bmp_rotate,
                    // which returns an unrotated copy.
                    rotate = -1;
                }
                finally
                {
                    bitArray = new byte[0];
                }

                //int型の数値を返す
                return rotate;
            }
            catch
            {
                // Errors while opening or reading the file give 0.
                return 0;
            }
        }

    }
}
