/*
 * Finds the folder holding the running executable, checks that the page and the native helper sit
 * there, and starts the helper with the page path as an argument. Main tries StartInfo first, and
 * only a MissingHelperException switches it to BrowserStartInfo. That method uses FindBrowser to
 * pick an installed Chrome or Edge, or hands the page's file URI to the shell. Every other
 * exception, including a folder where a file should be, ends in an error box and exit code 1. No
 * state is shared: each step rebuilds its paths from the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace ZNote.PortableLauncher
{
    /// <summary>
    /// Main catches only this type to choose browser mode. A missing page throws the base
    /// FileNotFoundException instead and is fatal.
    /// </summary>
    internal sealed class MissingHelperException : FileNotFoundException
    {
        internal MissingHelperException(string path)
            : base("The Z Note Windows helper was not found:\r\n" + path, path)
        {
        }
    }

    internal static class Launcher
    {
        /// <summary>
        /// Uses the main module's file, not the working directory, so a shortcut with another start
        /// folder still finds the sibling files.
        /// </summary>
        internal static string ExecutableDirectory()
        {
            using (Process current = Process.GetCurrentProcess())
            {
                return Path.GetDirectoryName(Path.GetFullPath(current.MainModule.FileName));
            }
        }

        /// <summary>
        /// Returns null only when the path or one of its folders is absent; other failures such as
        /// access denied propagate. Reading attributes, unlike File.Exists, lets callers tell a
        /// folder at a file's path apart from absence.
        /// </summary>
        private static FileAttributes? ReadAttributes(string path)
        {
            try
            {
                return File.GetAttributes(path);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
        }

        private static string ExistingPage(string root)
        {
            string page = Path.Combine(root, "Z Note.html");
            FileAttributes? attributes = ReadAttributes(page);
            if (attributes == null)
            {
                throw new FileNotFoundException(
                    "Z Note.html was not found:\r\n" + page + "\r\n\r\nExtract the complete Z Note folder and keep Z Note.exe, Z Note.html and the app folder together.",
                    page
                );
            }
            if ((attributes.Value & FileAttributes.Directory) != 0)
            {
                throw new IOException("The Z Note page path is a folder instead of a file:\r\n" + page);
            }
            return page;
        }

        /// <summary>
        /// Walks upward from the helper's folder: for C:\Z\app\native\ZNoteHost.exe it checks
        /// C:\Z\app\native, C:\Z\app, C:\Z and C:\, and ends when GetDirectoryName returns null
        /// past the root. Missing folders are skipped. A file occupying a folder's place throws a
        /// plain IOException, so that case is reported as an error rather than falling back to
        /// browser mode.
        /// </summary>
        private static void CheckHelperParents(string host)
        {
            for (string parent = Path.GetDirectoryName(host); !String.IsNullOrEmpty(parent); parent = Path.GetDirectoryName(parent))
            {
                FileAttributes? parentAttributes = ReadAttributes(parent);
                if (parentAttributes != null && (parentAttributes.Value & FileAttributes.Directory) == 0)
                {
                    throw new IOException("The Z Note Windows helper folder path is occupied by a file:\r\n" + parent);
                }
            }
        }

        internal static ProcessStartInfo StartInfo(string directory)
        {
            string root = Path.GetFullPath(directory);
            // The page is checked before the helper, so a missing page is reported even when the
            // helper is missing too.
            string page = ExistingPage(root);
            string host = Path.Combine(root, "app", "native", "ZNoteHost.exe");
            FileAttributes? attributes = ReadAttributes(host);
            if (attributes == null)
            {
                CheckHelperParents(host);
                throw new MissingHelperException(host);
            }
            if ((attributes.Value & FileAttributes.Directory) != 0)
            {
                throw new IOException("The Z Note Windows helper path is a folder instead of a file:\r\n" + host);
            }
            // The page path is quoted because it contains a space. Shell execution is off so the
            // executable runs directly with no console window.
            return new ProcessStartInfo
            {
                FileName = host,
                Arguments = "--page \"" + page + "\"",
                WorkingDirectory = root,
                UseShellExecute = false,
                CreateNoWindow = true
            };
        }

        /// <summary>
        /// The first existing candidate wins, so array order is preference order. A folder at a
        /// candidate path stops the search with an error rather than trying the next one. Returns
        /// null when nothing exists or the array is empty.
        /// </summary>
        internal static string FindBrowser(string[] candidates)
        {
            foreach (string candidate in candidates)
            {
                FileAttributes? attributes = ReadAttributes(candidate);
                if (attributes != null)
                {
                    if ((attributes.Value & FileAttributes.Directory) != 0)
                    {
                        throw new IOException("The browser program path is a folder instead of a file:\r\n" + candidate);
                    }
                    return candidate;
                }
            }
            return null;
        }

        internal static string FindBrowser()
        {
            // Chrome comes before Edge, and for each the system-wide locations come before the
            // per-user one.
            string[] candidates =
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "Application", "chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Edge", "Application", "msedge.exe")
            };
            return FindBrowser(candidates);
        }

        internal static ProcessStartInfo BrowserStartInfo(string directory, string browser)
        {
            string root = Path.GetFullPath(directory);
            string page = ExistingPage(root);
            string uri = new Uri(page).AbsoluteUri;
            // With no browser found, the URI itself is started, which needs shell execution so
            // Windows opens it with the default handler.
            if (browser == null)
            {
                return new ProcessStartInfo
                {
                    FileName = uri,
                    WorkingDirectory = root,
                    UseShellExecute = true
                };
            }
            return new ProcessStartInfo
            {
                FileName = browser,
                Arguments = "--app=\"" + uri + "\"",
                WorkingDirectory = root,
                UseShellExecute = false,
                CreateNoWindow = true
            };
        }

        [STAThread]
        private static int Main()
        {
            string directory = null;
            try
            {
                directory = ExecutableDirectory();
                ProcessStartInfo info;
                try
                {
                    info = StartInfo(directory);
                }
                catch (MissingHelperException missing)
                {
                    // The browser info is built before the notice, so a missing page skips the
                    // notice and goes to the error box. The process starts only after the notice
                    // is closed.
                    info = BrowserStartInfo(directory, FindBrowser());
                    MessageBox.Show(
                        missing.Message + "\r\n\r\nZ Note will open in browser mode. Background Keep Awake and automatic installation of updates are unavailable until the helper is restored. Your notes and connected-folder settings are kept.",
                        "Z Note browser mode",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information
                    );
                }
                // The returned Process is disposed at once; the launcher never waits for the app
                // to exit.
                using (Process.Start(info))
                {
                }
                return 0;
            }
            catch (Exception e)
            {
                string message = e.Message;
                // directory stays null only if ExecutableDirectory failed, and then just the
                // exception message is shown.
                if (directory != null)
                {
                    message += "\r\n\r\nApplication folder:\r\n" + directory
                        + "\r\n\r\nPage:\r\n" + Path.Combine(directory, "Z Note.html")
                        + "\r\n\r\nWindows helper:\r\n" + Path.Combine(directory, "app", "native", "ZNoteHost.exe");
                }
                MessageBox.Show(
                    message,
                    "Z Note could not open",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                return 1;
            }
        }
    }
}
