/*
 * Installer form that copies an application and its uninstaller out of embedded resources into a
 * chosen folder, then registers them with the shell. The install handler validates the two text
 * boxes and creates the program and Start-menu group folders. It then writes the resource byte
 * arrays to disk and creates shortcuts through CreateLink. Each file or shortcut it creates is
 * appended to uninstal.dat. Finally it registers the .astro file type and an Internet Explorer Low
 * Rights entry. The shared filename field is updated before each risky step, so the single catch
 * can report which path failed.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using System.Resources;
using Microsoft.Win32;

namespace AstroLog2Ins
{
	internal sealed class MainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Builds the fixed layout; the form icon comes from the same MainForm resource set that
		/// later supplies the installed files.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
			this.label1 = new System.Windows.Forms.Label();
			this.label2 = new System.Windows.Forms.Label();
			this.autoStarter = new System.Windows.Forms.CheckBox();
			this.checkBox2 = new System.Windows.Forms.CheckBox();
			this.createResButton = new System.Windows.Forms.Button();
			this.installbutton = new System.Windows.Forms.Button();
			this.cancelbutton = new System.Windows.Forms.Button();
			this.folderBox = new System.Windows.Forms.TextBox();
			this.groupBox = new System.Windows.Forms.TextBox();
			this.setfolderbutton = new System.Windows.Forms.Button();
			this.label3 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(12, 50);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(183, 29);
			this.label1.TabIndex = 0;
			this.label1.Text = "Папка для программы:";
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(12, 123);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(183, 29);
			this.label2.TabIndex = 1;
			this.label2.Text = "Программная группа:";
			// 
			// autoStarter
			// 
			this.autoStarter.Checked = true;
			this.autoStarter.CheckState = System.Windows.Forms.CheckState.Checked;
			this.autoStarter.Location = new System.Drawing.Point(14, 181);
			this.autoStarter.Name = "autoStarter";
			this.autoStarter.Size = new System.Drawing.Size(217, 65);
			this.autoStarter.TabIndex = 2;
			this.autoStarter.Text = "Автоматически запускать при каждом запуске сеанса Windows";
			this.autoStarter.UseVisualStyleBackColor = true;
			// 
			// checkBox2
			// 
			this.checkBox2.Location = new System.Drawing.Point(320, 181);
			this.checkBox2.Name = "checkBox2";
			this.checkBox2.Size = new System.Drawing.Size(183, 49);
			this.checkBox2.TabIndex = 3;
			this.checkBox2.Text = "checkBox2";
			this.checkBox2.UseVisualStyleBackColor = true;
			this.checkBox2.Visible = false;
			// 
			// createResButton
			// 
			this.createResButton.Location = new System.Drawing.Point(12, 283);
			this.createResButton.Name = "createResButton";
			this.createResButton.Size = new System.Drawing.Size(109, 23);
			this.createResButton.TabIndex = 4;
			this.createResButton.Text = "Создать ресурс";
			this.createResButton.UseVisualStyleBackColor = true;
			this.createResButton.Visible = false;
			// 
			// installbutton
			// 
			this.installbutton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.installbutton.Location = new System.Drawing.Point(381, 283);
			this.installbutton.Name = "installbutton";
			this.installbutton.Size = new System.Drawing.Size(75, 23);
			this.installbutton.TabIndex = 5;
			this.installbutton.Text = "Установить";
			this.installbutton.UseVisualStyleBackColor = true;
			// 
			// cancelbutton
			// 
			this.cancelbutton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancelbutton.Location = new System.Drawing.Point(462, 283);
			this.cancelbutton.Name = "cancelbutton";
			this.cancelbutton.Size = new System.Drawing.Size(75, 23);
			this.cancelbutton.TabIndex = 6;
			this.cancelbutton.Text = "Отменить";
			this.cancelbutton.UseVisualStyleBackColor = true;
			// 
			// folderBox
			// 
			this.folderBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.folderBox.Location = new System.Drawing.Point(12, 82);
			this.folderBox.Name = "folderBox";
			this.folderBox.Size = new System.Drawing.Size(523, 20);
			this.folderBox.TabIndex = 7;
			// 
			// groupBox
			// 
			this.groupBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox.Location = new System.Drawing.Point(12, 155);
			this.groupBox.Name = "groupBox";
			this.groupBox.Size = new System.Drawing.Size(523, 20);
			this.groupBox.TabIndex = 8;
			// 
			// setfolderbutton
			// 
			this.setfolderbutton.Location = new System.Drawing.Point(462, 47);
			this.setfolderbutton.Name = "setfolderbutton";
			this.setfolderbutton.Size = new System.Drawing.Size(75, 23);
			this.setfolderbutton.TabIndex = 9;
			this.setfolderbutton.Text = "Задать";
			this.setfolderbutton.UseVisualStyleBackColor = true;
			this.setfolderbutton.Visible = false;
			// 
			// label3
			// 
			this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.World, ((byte)(204)));
			this.label3.Location = new System.Drawing.Point(12, 18);
			this.label3.Name = "label3";
			this.label3.Size = new System.Drawing.Size(430, 32);
			this.label3.TabIndex = 10;
			this.label3.Text = "Установка программы AstroLog версии 2.0";
			// 
			// MainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(549, 328);
			this.Controls.Add(this.label3);
			this.Controls.Add(this.setfolderbutton);
			this.Controls.Add(this.groupBox);
			this.Controls.Add(this.folderBox);
			this.Controls.Add(this.cancelbutton);
			this.Controls.Add(this.installbutton);
			this.Controls.Add(this.createResButton);
			this.Controls.Add(this.checkBox2);
			this.Controls.Add(this.autoStarter);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "AstroLog 2.0 Installer";
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		internal MainForm()
		{
			InitializeComponent();
			// Default install path sits under the Program Files folder; the user may edit it
			// before clicking install.
			folderBox.Text = Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + @"\Astrolabium\AstroLog02";
			groupBox.Text = @"Ixvaren\AstroLog 2.0";
			installbutton.Click+=delegate(object sender,EventArgs e)
			{
				try
				{
					// Strips leading and trailing backslashes and spaces so joining with a single
					// backslash gives a clean path, e.g. "\Ixvaren\AstroLog 2.0\ " becomes
					// "Ixvaren\AstroLog 2.0"; inner backslashes stay and make nested groups.
					groupBox.Text=groupBox.Text.Trim(new char[]{'\\',' '});
					// Only path characters are checked, not file-name characters, so separators
					// inside either value are accepted.
					if(folderBox.Text.IndexOfAny(Path.GetInvalidPathChars())!=-1)
					{
						MessageBox.Show("Недопустимый символ в имени папки для программы: "+new string(Path.GetInvalidPathChars()),"AstroLog 2.0 Installer",MessageBoxButtons.OK,MessageBoxIcon.Error);
						return;
					}
					if(groupBox.Text.IndexOfAny(Path.GetInvalidPathChars())!=-1)
					{
						MessageBox.Show("Недопустимый символ в имени програмной группы: "+new string(Path.GetInvalidPathChars()),"AstroLog 2.0 Installer",MessageBoxButtons.OK,MessageBoxIcon.Error);
						return;
					}
					// Assigning filename inside the condition records the path the next step
					// touches, for the catch message.
					if(!Directory.Exists(filename=folderBox.Text))
					{
						try
						{
							Directory.CreateDirectory(folderBox.Text);
						}
						catch(Exception E)
						{
							MessageBox.Show("Не удаётся создать папку для программы: "+E.Message,"AstroLog 2.0 Installer",MessageBoxButtons.OK,MessageBoxIcon.Error);
							return;
						}
					}
					else if(MessageBox.Show("Папка "+folderBox.Text+" уже существует. Продолжить?","AstroLog 2.0 Installer",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)
					{
						return;
					}
					if(!Directory.Exists(filename=Environment.GetFolderPath(Environment.SpecialFolder.Programs)+@"\"+groupBox.Text))
					{
						try
						{
							Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Programs)+@"\"+groupBox.Text);
						}
						catch(Exception E)
						{
							MessageBox.Show("Не удаётся создать папку для програмной группы: "+E.Message,"AstroLog 2.0 Installer",MessageBoxButtons.OK,MessageBoxIcon.Error);
							return;
						}
					}
					else if(MessageBox.Show("Папка "+Environment.GetFolderPath(Environment.SpecialFolder.Programs)+@"\"+groupBox.Text+ " уже существует. Продолжить?","AstroLog 2.0 Installer",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)
					{
						return;
					}
					// Opened in append mode, so a repeated install adds lines to an existing
					// uninstal.dat instead of replacing it.
					StreamWriter uninstal=new StreamWriter(filename=folderBox.Text+@"\uninstal.dat",true);
					// Reads the resources embedded under the MainForm name; the three payloads are
					// fetched from it as byte arrays.
					ResourceManager manager = new ResourceManager("AstroLog2Ins.MainForm", Assembly.GetExecutingAssembly());
					// An existing AstroLog.exe stops the install rather than being overwritten.
					if(File.Exists(filename=folderBox.Text+@"\AstroLog.exe"))
					{
						MessageBox.Show("Ошибка при инсталляции: файл "+folderBox.Text+@"\AstroLog.exe необходимо удалить деинсталлятором или вручную.","AstroLog 2.0 Installer",MessageBoxButtons.OK,MessageBoxIcon.Error);
						return;
					}
					using(FileStream output = new FileStream(folderBox.Text+@"\AstroLog.exe", FileMode.Create))
					{
						byte[] array=(byte[]) manager.GetObject("AstroLog2Rel");
						output.Write(array,0,array.Length);
					}
					// Every created item is logged as "F?" plus its full path and flushed at once,
					// so the list on disk covers everything made before a later failure.
					uninstal.WriteLine("F?"+folderBox.Text+@"\AstroLog.exe");
					uninstal.Flush();
					// The uninstaller is written only when absent and is not logged in
					// uninstal.dat.
					if(!File.Exists(filename=folderBox.Text+@"\uninst.exe"))
						using(FileStream output = new FileStream(folderBox.Text+@"\uninst.exe", FileMode.OpenOrCreate))
						{
							byte[] array=(byte[]) manager.GetObject("Unins");
							output.Write(array,0,array.Length);
						}
					// The bookmarks file goes to the user's Documents folder and is created only
					// if missing, so an existing collection is kept; it is not logged either.
					if(!File.Exists(filename=Environment.GetFolderPath(Environment.SpecialFolder.Personal)+@"\Закладки.astro"))
						using(FileStream output = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.Personal)+@"\Закладки.astro", FileMode.Create))
						{
							byte[] array=(byte[]) manager.GetObject("Закладки");
							output.Write(array,0,array.Length);
						}
					// Both Start-menu shortcuts use the Documents folder as working directory.
					CreateLink(folderBox.Text+@"\AstroLog.exe",Environment.GetFolderPath(Environment.SpecialFolder.Personal),"AstroLog 2.0",filename=Environment.GetFolderPath(Environment.SpecialFolder.Programs)+@"\"+groupBox.Text+@"\AstroLog.lnk");
					uninstal.WriteLine("F?"+Environment.GetFolderPath(Environment.SpecialFolder.Programs)+@"\"+groupBox.Text+@"\AstroLog.lnk");
					uninstal.Flush();
					CreateLink(folderBox.Text+@"\uninst.exe",Environment.GetFolderPath(Environment.SpecialFolder.Personal),"AstroLog Uninstaller",filename=Environment.GetFolderPath(Environment.SpecialFolder.Programs)+@"\"+groupBox.Text+@"\Удалить AstroLog.lnk");
					uninstal.WriteLine("F?"+Environment.GetFolderPath(Environment.SpecialFolder.Programs)+@"\"+groupBox.Text+@"\Удалить AstroLog.lnk");
					uninstal.Flush();
					// When autostart is unchecked, a Startup shortcut left by an earlier install
					// is deleted instead.
					if(autoStarter.Checked)
					{
						CreateLink(folderBox.Text+@"\AstroLog.exe",Environment.GetFolderPath(Environment.SpecialFolder.Personal),"AstroLog 2.0",filename=Environment.GetFolderPath(Environment.SpecialFolder.Startup)+@"\AstroLog.lnk");
						uninstal.WriteLine("F?"+Environment.GetFolderPath(Environment.SpecialFolder.Startup)+@"\AstroLog.lnk");
						uninstal.Flush();
					}
					else if(File.Exists(filename=Environment.GetFolderPath(Environment.SpecialFolder.Startup)+@"\AstroLog.lnk"))
						File.Delete(Environment.GetFolderPath(Environment.SpecialFolder.Startup)+@"\AstroLog.lnk");
					uninstal.Close();
					// Cleared so that a registry failure below is reported with an empty file
					// name.
					filename="";
					//Extention
					//.astro
					RegistryKey astro=Registry.ClassesRoot.CreateSubKey(".astro");
					astro.SetValue("",@"AstroLog");
					//AstroLog
					RegistryKey program=Registry.ClassesRoot.CreateSubKey(@"AstroLog");
					program.SetValue("",@"Коллекция закладок AstroLog");
					//DefaultIcon
					RegistryKey icon=program.CreateSubKey(@"DefaultIcon");
					// Icon index 0 of the installed executable, with the path quoted so spaces in
					// the folder survive.
					icon.SetValue("","\""+folderBox.Text+"\\AstroLog.exe\",0");
					//shell
					RegistryKey shell=program.CreateSubKey(@"Shell");
					//Edit
					RegistryKey edit=shell.CreateSubKey("Edit");
					edit.SetValue("",@"&Изменить");
					RegistryKey command=edit.CreateSubKey(@"command");
					// "%1" is replaced by the shell with the opened file's path, quoted here for
					// the same reason.
					command.SetValue("","\""+folderBox.Text+"\\AstroLog.exe\" \"%1\"");
					//New
					RegistryKey _new=shell.CreateSubKey(@"New");
					_new.SetValue("",@"&Новый");
					command=_new.CreateSubKey(@"command");
					// The New verb starts the program with no argument.
					command.SetValue("","\""+folderBox.Text+"\\AstroLog.exe\"");
					//Low Rights
					RegistryKey lr=Registry.LocalMachine.OpenSubKey("Software",true).CreateSubKey("Microsoft").CreateSubKey("Internet Explorer").CreateSubKey("Low Rights").CreateSubKey("DragDrop").CreateSubKey("{33DE1123-FAC2-4577-A75D-935C404EA4DE}");
					lr.SetValue("AppName","AstroLog.exe",RegistryValueKind.String);
					lr.SetValue("AppPath",folderBox.Text,RegistryValueKind.ExpandString);
					// Policy is stored as a DWord; the two values above name the executable and
					// its folder.
					lr.SetValue("Policy",0x3,RegistryValueKind.DWord);
					if(MessageBox.Show("Программа AstroLog 2.0 успешно установлена. Запустить?","AstroLog 2.0 Installer",MessageBoxButtons.YesNo, MessageBoxIcon.Information)==DialogResult.Yes)
						System.Diagnostics.Process.Start(folderBox.Text+@"\AstroLog.exe");
					// Closing this form ends Application.Run and therefore the installer.
					Close();
				}
				catch(Exception E)
				{
					MessageBox.Show("Файл: "+filename+"\nОшибка при инсталляции: "+E.Message,"AstroLog 2.0 Installer",MessageBoxButtons.OK,MessageBoxIcon.Error);
				}
			};
			cancelbutton.Click+=delegate(object sender,EventArgs e)
			{
				Close();
			};
		}
		/// <summary>
		/// Path of the step in progress; set by the install handler and read only in its catch.
		/// </summary>
		private string filename="";

		/// <summary>
		/// COM class created by CLSID; new ShellLink() yields the shell's link object, usable only
		/// through the interfaces cast below.
		/// </summary>
		[ComImport, Guid("00021401-0000-0000-C000-000000000046")]
		class ShellLink
		{
		}

		/// <summary>
		/// Method order must match the native vtable order, since the interface derives only from
		/// IUnknown; PreserveSig returns HRESULTs as IntPtr instead of throwing.
		/// </summary>
		[ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface IShellLink
		{
			[PreserveSig]
			IntPtr GetPath([MarshalAs(UnmanagedType.LPArray)]
										 char[] pszFile, int cchMaxPath, [In, Out] ref WIN32_FIND_DATA pfd, uint fFlags);
			[PreserveSig]
			IntPtr GetIDList(out IntPtr ppidl);
			[PreserveSig]
			IntPtr SetIDList(IntPtr pidl);
			[PreserveSig]
			IntPtr GetDescription([MarshalAs(UnmanagedType.LPArray)]
												  char[] pszName, int cchMaxName);
			[PreserveSig]
			IntPtr SetDescription(string pszName);
			[PreserveSig]
			IntPtr GetWorkingDirectory([MarshalAs(UnmanagedType.LPArray)]
														  char[] pszDir, int cchMaxPath);
			[PreserveSig]
			IntPtr SetWorkingDirectory(string pszDir);
			[PreserveSig]
			IntPtr GetArguments([MarshalAs(UnmanagedType.LPArray)]
											   char[] pszArgs, int cchMaxPath);
			[PreserveSig]
			IntPtr SetArguments(string pszArgs);
			[PreserveSig]
			IntPtr GetHotkey(ref ushort pwHotkey);
			[PreserveSig]
			IntPtr SetHotkey(ushort wHotkey);
			[PreserveSig]
			IntPtr GetShowCmd(ref int piShowCmd);
			[PreserveSig]
			IntPtr SetShowCmd(int iShowCmd);
			[PreserveSig]
			IntPtr GetIconLocation([MarshalAs(UnmanagedType.LPArray)]
													   char[] pszIconPath, int cchIconPath, ref int piIcon);
			[PreserveSig]
			IntPtr SetIconLocation(string pszIconPath, int piIcon);
			[PreserveSig]
			IntPtr SetRelativePath(string pszPathRel, uint dwReserved);
			[PreserveSig]
			IntPtr Resolve(IntPtr hwnd, uint fFlags);
			[PreserveSig]
			IntPtr SetPath(string pszFile);
		}


		/// <summary>
		/// Needed only for the GetPath signature; the strings are fixed buffers of 260 and 14
		/// characters, marshalled per CharSet.Auto.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		public struct WIN32_FIND_DATA
		{
			public uint dwFileAttributes;
			public FILETIME ftCreationTime;
			public FILETIME ftLastAccessTime;
			public FILETIME ftLastWriteTime;
			public uint nFileSizeHigh;
			public uint nFileSizeLow;
			public uint dwReserved0;
			public uint dwReserved1;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public string cFileName;
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
			public string cAlternateFileName;
		}

		/// <summary>
		/// Low and high 32-bit halves of one 64-bit file time.
		/// </summary>
		public struct FILETIME
		{
			public uint dwLowDateTime;
			public uint dwHighDateTime;
		}

		/// <summary>
		/// Sets target, working directory and description, then saves the link through its
		/// IPersistFile interface; the HRESULTs of the setters are ignored, and the result is
		/// always true, though Save throws on failure because that interface is not PreserveSig.
		/// </summary>
		private bool CreateLink(string filePath, string workingDirectory, string description, string shortcutPath)
		{
			IShellLink link = (IShellLink)new ShellLink();

			link.SetPath(filePath);
			link.SetWorkingDirectory(workingDirectory);
			link.SetDescription(description);
			System.Runtime.InteropServices.ComTypes.IPersistFile file = (System.Runtime.InteropServices.ComTypes.IPersistFile)link;
			// With false the link object does not adopt shortcutPath as its current file; an
			// existing file at that path is overwritten.
			file.Save(shortcutPath, false);// Save the link to disk

			return true;
		}
		internal System.Windows.Forms.CheckBox autoStarter;
		internal System.Windows.Forms.TextBox folderBox;
		internal System.Windows.Forms.TextBox groupBox;
		#region Designer Generated Code
		internal System.Windows.Forms.Button setfolderbutton;
		internal System.Windows.Forms.Button cancelbutton;
		internal System.Windows.Forms.Button installbutton;
		internal System.Windows.Forms.Button createResButton;
		#endregion
		/// <summary>
		/// Frees designer components before the base form releases its controls.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		// Required designer variable.
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.CheckBox checkBox2;
		private System.Windows.Forms.Label label3;
		private System.Windows.Forms.Label label2;

		private System.Windows.Forms.Label label1;
	}
}
