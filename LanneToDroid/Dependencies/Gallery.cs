/*
 * Writes image bytes into the shared Pictures directory and asks the media scanner to index them.
 * It also reads back up to ten of the newest files from a subfolder under Pictures.
 */
using System;
using Android.Content;
using Android.Net;
using Android.OS;
using LanneTo.Dependencies;
using Java.IO;
using Path = System.IO.Path;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;

using Plugin.CurrentActivity;

namespace LanneTo.Droid.Dependencies
{
    public class Gallery : IGallery
    {
        private Context CurrentContext => CrossCurrentActivity.Current.Activity;
        public Gallery()
        {
        }

        public void SaveImageToGallery(string fileName, string subFolder, byte[] imageData)
        {
           // Any exception is caught and ignored, so the caller gets no sign of whether the image
           // was written.
           try {
                string folder = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryPictures).ToString();
                
                var filePath = System.IO.Path.Combine(folder, fileName);
                System.IO.File.WriteAllBytes(filePath, imageData);
                // The broadcast makes the new file show up in gallery apps without waiting for a
                // full media rescan.
                Intent mediaScanIntent = new Intent(Intent.ActionMediaScannerScanFile);
                mediaScanIntent.SetData(Android.Net.Uri.FromFile(new Java.IO.File(filePath)));
                Android.App.Application.Context.SendBroadcast(mediaScanIntent);
            }
            catch (Exception)
            {
            }
        }

        public List<byte[]> GetImagesFromGallery(string subFolder)
        {
            Java.IO.File file = new Java.IO.File(Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryPictures), $"Sellalia/{subFolder}");

            if (file.Exists())
            {
                // Files are sorted newest first by last-modified time, and at most ten are read,
                // each one fully into memory.
                return file.ListFiles().OrderByDescending(x => x.LastModified()).Take(10).Select(x => System.IO.File.ReadAllBytes(x.AbsolutePath)).ToList();
            }


            // A missing folder gives null, not an empty list.
            return null;
        }
    }
}
