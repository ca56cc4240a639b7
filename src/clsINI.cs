/*
 * Saves and reads string settings through the Win32 private-profile API, always in a single "Data"
 * section of one INI file. The file sits in a per-user application-data folder built from the
 * company and product names. Both methods create that folder first, so either may be called first.
 * Values come back as text, and callers parse them.
 */
using System;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Security.AccessControl;
using Microsoft.VisualBasic;
using System.Runtime.InteropServices;

namespace 画像を一括で分割するソフト {
    class clsINI
    {
        public int min_w_size = 100;
        public int max_w_size = 3000;

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern long WritePrivateProfileString(string section, string key, string value, string filePath);
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetPrivateProfileString(string section, string key, string defaultValue, System.Text.StringBuilder returnValue, int size, string filePath);


        /// <summary>
        /// The folder and file name are static and fixed once for the type, so every instance's
        /// ini_FilePath points at the same file.
        /// </summary>
        private static string fileName = System.Windows.Forms.Application.ProductName + ".ini";  //設定ファイル名
        private static string fileFolder =  System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), System.IO.Path.Combine(Application.CompanyName, Application.ProductName));  //設定の保存場所
        private string ini_FilePath = System.IO.Path.Combine(fileFolder, fileName);

        //iniファイルに保存
        public void save_int_data(string key, string value)
        {
            //フォルダが無ければ作る
            if (!System.IO.Directory.Exists(fileFolder))
            {
                System.IO.Directory.CreateDirectory(fileFolder);
            }

            // WritePrivateProfileString creates a missing file but not a missing folder, which is
            // why the folder is made first.
            WritePrivateProfileString("Data", key, value, this.ini_FilePath);
        }

        //iniファイルから読み出し
        public string load_int_data(string key, string defaultValue = "")
        {
            //フォルダが無ければ作る
            if (!System.IO.Directory.Exists(fileFolder))
            {
                System.IO.Directory.CreateDirectory(fileFolder);
            }

            // A stored value longer than the buffer comes back truncated. An absent key returns
            // the default that was passed in.
            System.Text.StringBuilder returnValue = new System.Text.StringBuilder(255);

            GetPrivateProfileString("Data", key, defaultValue, returnValue, returnValue.Capacity, this.ini_FilePath);
            
            return returnValue.ToString();
        }
    }
}
