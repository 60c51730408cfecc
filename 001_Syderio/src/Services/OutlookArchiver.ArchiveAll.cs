/*
 * Gathers every subfolder in a COM folder tree as path/name pairs, and archives all stored folder
 * mappings through ArchiveMappings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Syderio.Data;

namespace Syderio.Services
{
    public partial class OutlookArchiver : IDisposable
    {
        private void CollectSubfolders(dynamic folder, List<(string folderPath, string folderName)> result)
        {
            dynamic folders = folder.Folders;
            int count = folders.Count;
            // COM collections here are indexed from 1, so j runs from 1 to Count inclusive.
            for (int j = 1; j <= count; j++)
            {
                dynamic sub = folders[j];
                string subPath = sub.FolderPath;
                string subName = sub.Name;
                result.Add((subPath, subName));
                // Recursing before the next sibling gives pre-order, so each parent comes before
                // its descendants in result.
                CollectSubfolders(sub, result);
                Marshal.ReleaseComObject(sub);
            }
            // The caller still owns the passed-in folder.
            Marshal.ReleaseComObject(folders);
        }

        public bool IgnoreCutoff { get; set; }

        public ArchiveResult ArchiveAll(IProgress<string> progress = null)
        {
            return ArchiveMappings(_db.GetAllFolderMappings(), progress);
        }
    }
}
