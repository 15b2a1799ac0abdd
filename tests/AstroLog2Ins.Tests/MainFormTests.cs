/*
 * Tests drive the installer's MainForm end to end. Shown builds and shows a form, optionally
 * filling its folder and group boxes, usually with unique paths from Fresh. Install then clicks
 * the install button while a timer answers each message box that appears. Each test checks what
 * the install left behind: program files, the uninstall list, shortcut files (read back as plain
 * text lines) and registry values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Resources;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace AstroLog2Ins.Tests
{
	// Run with MONO_IOMAP=all, the Shell stand-in on LD_LIBRARY_PATH and a DISPLAY (see README.md).
	public class MainFormTests
	{
		static readonly string Programs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
		/// <summary>
		/// Shared by two tests: one expects the install to write this file, the other creates it
		/// first and expects it to be deleted.
		/// </summary>
		static readonly string StartupLink = Environment.GetFolderPath(Environment.SpecialFolder.Startup) + @"\AstroLog.lnk";

		// Clicks installbutton on the shown form, answering each message box it opens in turn;
		// returns how many boxes it opened (one with no such button is closed unanswered).
		static int Install(MainForm form, params string[] answers)
		{
			Queue<string> queue = new Queue<string>(answers);
			List<Form> boxes = new List<Form>();
			// A Windows Forms timer ticks on the UI thread. PerformClick blocks while a modal box
			// runs its own message loop, and that loop still dispatches these ticks, so the
			// handler can answer the box.
			Timer timer = new Timer();
			timer.Interval = 50;
			timer.Tick += delegate
			{
				// Copied to an array because clicking or closing a box changes OpenForms during
				// the loop.
				Form[] forms = new Form[Application.OpenForms.Count];
				((System.Collections.ICollection)Application.OpenForms).CopyTo(forms, 0);
				foreach (Form open in forms)
				{
					// Each new box takes the next answer in order, so Install(form, "Yes", "OK")
					// clicks Yes on the first box and OK on the second.
					if (open == form || boxes.Contains(open))
						continue;
					boxes.Add(open);
					// Once the answers run out, the answer is null, which no button text matches,
					// so the box is closed.
					string answer = queue.Count > 0 ? queue.Dequeue() : null;
					Button button = null;
					foreach (Control control in open.Controls)
						if (control is Button && control.Text == answer)
							button = (Button)control;
					if (button != null)
						button.PerformClick();
					else
						open.Close();
				}
			};
			timer.Start();
			form.installbutton.PerformClick();
			timer.Stop();
			return boxes.Count;
		}

		static MainForm Shown(string folder, string group)
		{
			MainForm form = new MainForm();
			form.Show();
			if (folder != null)
				form.folderBox.Text = folder;
			if (group != null)
				form.groupBox.Text = group;
			return form;
		}

		static string Fresh()
		{
			// The "N" format gives 32 hex digits with no dashes, so each call yields a new path.
			return Path.Combine(Path.GetTempPath(), "astrolog-test-" + Guid.NewGuid().ToString("N"));
		}

		[Fact]
		public void StartShowsTheDefaults()
		{
			MainForm form = Shown(null, null);
			Assert.NotNull(form.Icon);
			Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Astrolabium\AstroLog02", form.folderBox.Text);
			Assert.Equal(@"Ixvaren\AstroLog 2.0", form.groupBox.Text);
			Assert.True(form.autoStarter.Checked);
			form.Close();
		}

		[Fact]
		public void CancelClosesTheWindow()
		{
			MainForm form = Shown(null, null);
			form.cancelbutton.PerformClick();
			Assert.True(form.IsDisposed);
		}

		[Fact]
		public void InstallWritesFilesShortcutsAndRegistry()
		{
			// TrimStart drops the leading slash of the Unix temp path, so "/tmp/astrolog-test-x"
			// becomes "tmp/astrolog-test-x\Group" and can sit under the Programs folder.
			string folder = Fresh(), group = Fresh().TrimStart('/') + @"\Group";
			string groupFolder = Programs + @"\" + group;
			MainForm form = Shown(folder, group);
			Assert.Equal(1, Install(form, "No"));
			Assert.True(form.IsDisposed);

			// The installed program must match the AstroLog2Rel resource byte for byte.
			byte[] release = (byte[])new ResourceManager("AstroLog2Ins.MainForm", typeof(MainForm).Assembly).GetObject("AstroLog2Rel");
			Assert.NotEmpty(release);
			Assert.Equal(release, File.ReadAllBytes(folder + @"\AstroLog.exe"));
			Assert.True(File.Exists(folder + @"\uninst.exe"));
			Assert.True(File.Exists(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\Закладки.astro"));
			// Each entry is prefixed with "F?", in this order, and uninst.exe is not listed.
			Assert.Equal(new[] { "F?" + folder + @"\AstroLog.exe", "F?" + groupFolder + @"\AstroLog.lnk",
				"F?" + groupFolder + @"\Удалить AstroLog.lnk", "F?" + StartupLink }, File.ReadAllLines(folder + @"\uninstal.dat"));
			// The shortcut holds the target, the working folder and "AstroLog 2.0", one per line.
			Assert.Equal(new[] { folder + @"\AstroLog.exe", Environment.GetFolderPath(Environment.SpecialFolder.Personal), "AstroLog 2.0" },
				File.ReadAllLines(groupFolder + @"\AstroLog.lnk"));
			Assert.Equal(folder + @"\uninst.exe", File.ReadAllLines(groupFolder + @"\Удалить AstroLog.lnk")[0]);
			Assert.Equal(folder + @"\AstroLog.exe", File.ReadAllLines(StartupLink)[0]);

			Assert.Equal("AstroLog", Registry.ClassesRoot.OpenSubKey(".astro").GetValue(""));
			Assert.Equal("\"" + folder + "\\AstroLog.exe\" \"%1\"", Registry.ClassesRoot.OpenSubKey(@"AstroLog\Shell\Edit\command").GetValue(""));
			Assert.Equal(folder, Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Internet Explorer\Low Rights\DragDrop\{33DE1123-FAC2-4577-A75D-935C404EA4DE}").GetValue("AppPath"));
		}

		[Fact]
		public void InstallStopsAtAnExistingFolderOrProgram()
		{
			// The invalid name check is not tried: under Mono only NUL is invalid, and a TextBox cuts its text there.
			string folder = Fresh();
			Directory.CreateDirectory(folder);
			MainForm form = Shown(folder, Fresh().TrimStart('/'));
			Assert.Equal(1, Install(form, "No"));
			// Answering No to the existing-folder box leaves the folder empty.
			Assert.Empty(Directory.GetFileSystemEntries(folder));

			File.WriteAllText(folder + @"\AstroLog.exe", "old");
			// With the program already present, two boxes appear, and the old file survives.
			Assert.Equal(2, Install(form, "Yes", "OK"));
			Assert.Equal("old", File.ReadAllText(folder + @"\AstroLog.exe"));
			form.Close();
		}

		[Fact]
		public void InstallWithoutAutostartDeletesTheStartupShortcut()
		{
			File.WriteAllText(StartupLink, "");
			MainForm form = Shown(Fresh(), Fresh().TrimStart('/'));
			// Unchecking autostart must remove the startup shortcut created above.
			form.autoStarter.Checked = false;
			Assert.Equal(1, Install(form, "No"));
			Assert.False(File.Exists(StartupLink));
		}
	}
}
