/*
 * A media player that plays application resource sounds by first copying each resource into a
 * private temporary folder and then opening that copy. OpenResourceFile and PlayResourceFile both
 * go through WriteResourceFileToTemp, which creates the folder on the first call; Dispose closes
 * the media and deletes the folder. When IsRepeating is set, the MediaEnded handler rewinds and
 * plays again, so a track loops until the flag is cleared.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace Collapse.AppCode
{
    public class ExtendedMediaPlayer : MediaPlayer, IDisposable
    {
        public ExtendedMediaPlayer()
        {
            MediaEnded += SoundPlayer_MediaEnded;
        }

        protected internal string TempDirectory { get; set; }

        public bool IsRepeating { get; set; }

        public void Dispose()
        {
            // A null folder means no resource was ever copied, so there is nothing to delete.
            if (TempDirectory != null)
            {
                try
                {
                    // Close releases the open media before its file is deleted; any failure while
                    // deleting is swallowed.
                    Close();
                    foreach (string file in Directory.GetFiles(TempDirectory))
                    {
                        File.Delete(file);
                    }
                    Directory.Delete(TempDirectory, recursive: true);
                }
                catch (Exception)
                {
                    // ignored
                }
            }
        }

        public void OpenResourceFile(Uri uri)
        {
            var tempFullPath = WriteResourceFileToTemp(uri);

            Open(tempFullPath);
        }

        public void PlayResourceFile(Uri uri)
        {
            OpenResourceFile(uri);

            Play();
        }

        private Uri WriteResourceFileToTemp(Uri uri)
        {
            try
            {
                if (string.IsNullOrEmpty(TempDirectory))
                {
                    TempDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    Directory.CreateDirectory(TempDirectory);
                }

                string temp;
                // The copy is named after the last segment of the URI and reused when it already
                // exists, so replaying a sound copies it only once.
                if (!File.Exists(temp = Path.Combine(TempDirectory, Path.GetFileName(uri.ToString()))))
                {
                    var resourceInfo = Application.GetResourceStream(uri);
                    if (resourceInfo == null)
                    {
                        // A resource that cannot be found yields null.
                        return null;
                    }

                    using (var stream = resourceInfo.Stream)
                    {
                        var file = File.Create(temp);
                        stream.CopyTo(file);
                        file.Close();
                    }
                }

                return new Uri(temp, UriKind.Absolute);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private void SoundPlayer_MediaEnded(object sender, EventArgs e)
        {
            if (IsRepeating)
            {
                // Rewinding to zero before Play restarts the track from the start.
                Position = TimeSpan.Zero;
                Play();
            }
        }
    }
}
