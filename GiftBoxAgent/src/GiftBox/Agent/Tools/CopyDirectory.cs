/*
 * Copies a directory tree. Copy wraps CopyAll and logs at Error for failures outside it, such as
 * an invalid path given to DirectoryInfo, since CopyAll catches and logs its own. Both return
 * false on failure.
 */
using GiftBox.Common;
using GiftBox.Core;
using System;
using System.IO;

namespace GiftBox.Agent.Tools
{
    class CopyDirectory
    {
        private static readonly string classname = "CopyDirectory";
        public static bool Copy(string sourceDirectory, string targetDirectory)
        {
            var result = false;
            try
            {
                DirectoryInfo diSource = new DirectoryInfo(sourceDirectory);
                DirectoryInfo diTarget = new DirectoryInfo(targetDirectory);
                result = CopyAll(diSource, diTarget);
            }
            catch (Exception ex)
            {
                SingletonBase<GiftBoxCore>.Instance.Log(classname, ex.Message, GiftBox.Extension.DataManager.EventLogLevel.Error);
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Copies the files first, then each subfolder depth-first. An error at this level stops
        /// the rest of this level and is logged as Critical; an error in a subfolder makes the
        /// result false too.
        /// </summary>
        public static bool CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            var result = true;
            try
            {
                // CreateDirectory has no effect if the target already exists, so copying into an
                // existing folder works.
                Directory.CreateDirectory(target.FullName);
                foreach (FileInfo fi in source.GetFiles())
                {
                    // Passing true overwrites a same-named file already in the target.
                    fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);
                }
                foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
                {
                    DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
                    // With &=, one failed subfolder keeps the result false, but the loop still
                    // copies the remaining subfolders.
                    result &= CopyAll(diSourceSubDir, nextTargetSubDir);
                }
            }
            catch (Exception ex)
            {
                SingletonBase<GiftBoxCore>.Instance.Log(classname, ex.Message, GiftBox.Extension.DataManager.EventLogLevel.Critical);
                result = false;
            }

            return result;
        }
    }
}
