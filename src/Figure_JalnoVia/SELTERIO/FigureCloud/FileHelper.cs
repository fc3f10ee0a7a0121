/*
 * Static helpers for Windows-style paths, split on backslashes: they check a file's MD5 against an
 * expected hex string, create folder chains one segment at a time, copy one file into a folder,
 * copy a folder tree recursively, and read a file's last non-empty line. CopyFile uses
 * CreateDirPath to build its destination, and CopyDir calls CopyFiles at each level before it
 * recurses into subfolders. Most methods report failure through a bool or an int code, but
 * CopyFiles and CopyDir let exceptions propagate.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace Figure_JalnoVia.SELTERIO.FigureCloud
{
    [System.Runtime.InteropServices.ComVisibleAttribute(false)]
    class FileHelper
    {
        //校验文件
        public static bool IsValidFile(string filepath, string code)
        {
            MD5CryptoServiceProvider hash = new MD5CryptoServiceProvider();
            try
            {
                // FileShare.ReadWrite lets the hash be computed while another process still has
                // the file open for writing.
                System.IO.FileStream file = new System.IO.FileStream(filepath, System.IO.FileMode.Open,FileAccess.Read, System.IO.FileShare.ReadWrite);
                byte[] md5val = hash.ComputeHash(file);
                file.Close();
                // BitConverter gives uppercase hex pairs joined by dashes; the expected code may be
                // written in either case.
                String s = System.BitConverter.ToString(md5val);
                s = s.Replace("-", "");

                if (string.Equals(code, s, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // A missing or unreadable file returns false, just as a hash mismatch does, so
                // callers cannot tell the two apart.
                return false;
            }
            return false;
        }
        //创建文件
        public static bool CreateFilePath(string filepath)
        {
            try
            {
                // The parent folder is everything before the last backslash, so "C:\a\b\f.txt"
                // gives "C:\a\b". A path with no backslash makes LastIndexOf return -1, Substring
                // throws, and the method returns false.
                string newfilepath = filepath.Substring(0, filepath.LastIndexOf('\\'));
                // An existing parent folder counts as success, and no folders are created.
                if (System.IO.Directory.Exists(newfilepath))
                {
                    return true;
                }
                string[] tmppath = newfilepath.Split(new char[] { '\\' });
                newfilepath = "";
                // Each segment is appended with a trailing backslash and created if absent, so
                // "C:\a\b" checks "C:\", then "C:\a\", then "C:\a\b\".
                foreach (string s in tmppath)
                {
                    newfilepath += s + "\\";
                    if (!System.IO.Directory.Exists(newfilepath))
                    {
                        System.IO.Directory.CreateDirectory(newfilepath);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /*
         * 创建目录
         */
        public static bool CreateDirPath(string dirpath)
        {
            try
            {
                if (System.IO.Directory.Exists(dirpath))
                {
                    return true;
                }
                // Unlike CreateFilePath, the whole argument is treated as the folder to build, not
                // as a file path.
                string[] tmppath = dirpath.Split(new char[] { '\\' });
                string newfilepath = "";
                foreach (string s in tmppath)
                {
                    newfilepath += s + "\\";
                    if (!System.IO.Directory.Exists(newfilepath))
                    {
                        System.IO.Directory.CreateDirectory(newfilepath);
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// 复制文件
        /// </summary>
        public static bool CopyFile(string strSourceFilePath, string strDestinationFilePath)
        {
            try
            {
                if (!System.IO.File.Exists(strSourceFilePath)) return false;
                // The destination is a folder, not a file name. The copy keeps the source's name
                // and overwrites any existing file, so "C:\in\a.txt" copied to "D:\out" becomes
                // "D:\out\a.txt".
                if (!CreateDirPath(strDestinationFilePath)) return false;
                //获取文件名信息
                string strFileName = strDestinationFilePath + (strDestinationFilePath.EndsWith("\\") ? "" : "\\") + strSourceFilePath.Substring(strSourceFilePath.LastIndexOf("\\") + 1);
                //复制文件
                System.IO.File.Copy(strSourceFilePath, strFileName, true);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public static int ReadLastLine(string filePath, ref string lastLine, ref string errorMessage)
        {
            // A missing file returns code 1. Any exception while reading returns 4 and appends its
            // message to errorMessage after a carriage return.
            if (!File.Exists(filePath))
            {
                errorMessage = "ErrorNullParameters";
                return 1;
            }

            int result = 0;
            FileStream fs = null;
            StreamReader sr = null;
            string tmp = string.Empty;
            try
            {
                fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
                sr = new StreamReader(fs, Encoding.UTF8);
                // Blank lines are skipped, so lastLine holds the file's last non-empty line.
                while ((tmp = sr.ReadLine()) != null)
                {
                    if (!String.IsNullOrEmpty(tmp)) lastLine = tmp;
                }
                // If the file is empty or has only blank lines, lastLine keeps its incoming value
                // and 0 is still returned.
                return result;
            }
            catch (Exception ex)
            {
                result = 4;
                errorMessage = errorMessage + "\r" + ex.Message;
                return result;
            }
            finally
            {
                // The finally block disposes the reader and closes the stream on both the normal
                // and the exception return paths.
                if (sr != null)
                    sr.Dispose();
                if (fs != null)
                    fs.Close();
            }
        }

        /*复制文件*/
        public static bool CopyFiles(string SourceDir, string DestDir)
        {
            string[] files = Directory.GetFiles(SourceDir);
            for (int i = 0; i < files.Length; i++)
            {
                // The target name is whatever is left of the source path after SourceDir's length
                // is cut off. With SourceDir "C:\s\" and file "C:\s\a.txt", the target is DestDir
                // plus "\a.txt". Existing files are overwritten, and only files directly in
                // SourceDir are copied.
                File.Copy(files[i], DestDir + (DestDir.EndsWith("\\") ? "" : "\\") + files[i].Substring(SourceDir.Length), true);
            }
            return true;
        }

        //复制目录
        public static bool CopyDir(string SourceDir, string DestDir)
        {
            DirectoryInfo sourceDir = new DirectoryInfo(SourceDir);
            DirectoryInfo destDir = new DirectoryInfo(DestDir);
            // A missing source returns false without creating the destination.
            if (sourceDir.Exists)
            {
                if (!destDir.Exists)
                {
                    destDir.Create();
                }

                if (CopyFiles(SourceDir, DestDir))
                {
                    string[] sourceDirs = System.IO.Directory.GetDirectories(SourceDir);
                    bool CopyDirResult = true;
                    for (int i = 0; i < sourceDirs.Length; i++)
                    {
                        // Each subfolder is recursed into with trailing backslashes added, so
                        // nested CopyFiles calls strip a clean prefix. A failed subfolder sets the
                        // result to false, but the loop still copies the remaining ones.
                        if (!CopyDir(sourceDirs[i] + "\\", DestDir + (DestDir.EndsWith("\\") ? "" : "\\") + sourceDirs[i].Substring(SourceDir.Length) + "\\"))
                        {
                            CopyDirResult = false;
                        }
                    }
                    return CopyDirResult;
                }
            }
            return false;
        }
    }
}
