/*
 * Application logic behind the memo window. It tracks the memo shown in the Azuki editor through
 * _memoPath, _encoding and _withBom, and keeps the file system and the form's folder tree in step
 * as memos and folders are created, opened, saved, renamed and deleted. Saving names each memo
 * file after the first line of its text with unusable characters removed, so editing that line
 * renames the file on the next save. Settings are read from and written to an ini file beside the
 * executable through the form's _ini object, and an optional template file there seeds new memos.
 * KotoliForm must be assigned before most methods run, since they reach the tree, the editor and
 * the dialogs through it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using Sgry.Azuki;

namespace Kotoli
{
	class KotoliLogic
	{
		//
		// member fields
		//
		private const string DefaultMemoName = "Untitled";
		/// <summary>
		/// Assigned through the KotoliForm property; every tree, editor and alert call in this
		/// class goes through it.
		/// </summary>
		private KotoliForm _kotoliForm;
		public KotoliConfig _config = new KotoliConfig();	// configuration
		private string _iniPath;
		/// <summary>
		/// Null means the editor holds a memo with no path yet. CreateMemo, OpenMemo and SaveMemo
		/// set it, ClearMemoInfo resets it, and MoveMemoWithFolder rewrites it when an enclosing
		/// folder is renamed.
		/// </summary>
		private string _memoPath;
		private string CannotOpenBinaryFileMessage = "Binary file cannot be opened.";
		/// <summary>
		/// The encoding and BOM flag detected when the current memo was opened; SaveMemo writes the
		/// file back with the same pair, and ClearMemoInfo resets them to the configured default
		/// encoding with no BOM.
		/// </summary>
		private Encoding _encoding = Encoding.Default;	// system-default code page
		private bool _withBom;
		private string _templateText = "";								// template text
		private string _templateFileName = "Template.txt";


		//
		// constructors
		//
		public KotoliLogic()
		{
			// load template
			LoadTemplate();
		}

		/// <summary>
		/// Reads the template file from the executable's directory as UTF-8. If the file is absent,
		/// _templateText stays empty, so new memos start blank apart from the #date replacement,
		/// which then has nothing to act on.
		/// </summary>
		private void LoadTemplate()
		{
			Assembly myAssembly = Assembly.GetExecutingAssembly();
			string fullPath = myAssembly.GetModules()[0].FullyQualifiedName;
			string myDir = Path.GetDirectoryName(fullPath);
			string templatePath = Path.Combine(myDir, _templateFileName);
			if (File.Exists(templatePath))
				{
					// read template content
					using (StreamReader reader = new StreamReader(templatePath, Encoding.UTF8)) {
					_templateText = reader.ReadToEnd();
					}
				}
		}

		//
		// member properties
		//
		public KotoliForm KotoliForm {
			get { return _kotoliForm; }
			set { _kotoliForm = value; }
		}
		public string MemoPath {
			get { return _memoPath; }
			set {
				_memoPath = value;
			}
		}

		//
		// member methods - manipulating memos
		//
		public void CreateNewFolder()
		{
			// check precondition
			if(!MemoRootExists()) return;

			// show input box and read new folder name
			NewFolderNameForm frm;
			string folderPath;
			// The target is the selected node's path; if that path is a file rather than a folder,
			// its containing folder is used instead, so the new folder becomes a sibling of the
			// file.
			TreeNode selectedNode = _kotoliForm.BrowserView.SelectedNode;
			if (selectedNode == null || (selectedNode.Tag == null)) {return;}
			folderPath = selectedNode.Tag as string;
			if (!Directory.Exists(folderPath))
			{
				folderPath = Path.GetDirectoryName(folderPath);
			}
			using (frm = new NewFolderNameForm())
			{
				DialogResult result = frm.ShowDialog();
				if (result != DialogResult.OK)
				{
					return;
				}
				folderPath = Path.Combine(folderPath, frm.NewFolderName);
			}

			// create it
			Directory.CreateDirectory(folderPath);
			// Selecting by path makes the tree show the new folder; Directory.CreateDirectory does
			// nothing if the folder already exists, so a duplicate name simply selects the
			// existing one.
			_kotoliForm.SelectedNodePath = folderPath;
		} // CreateNewFolder()

		public void RenameFolder()
		{
			// check precondition
			if(!MemoRootExists()) return;
			
			// make request

			// NOTE:
			// 「フォルダをリネーム」ボタンはフォルダが選択されていのないと押せないようになっているが、
			// 押せたからといってnullでないとは限らない。
			// （フォルダ名として不正な文字を含むフォルダの場合）
			TreeNode selectedNode = _kotoliForm.BrowserView.SelectedNode;
			// Only a node whose Tag names an existing directory can be renamed; file nodes and
			// stale paths end the call here without a dialog.
			if (!Directory.Exists(selectedNode.Tag as string)) { return; }
			string folderPath = selectedNode.Tag as string;
			RenameFolder(folderPath);
		} // RenameFolder()

		public void RenameFolder(string folderPath)
		{
			// check precondition
			if(!MemoRootExists()) return;
			
			// get the item(= folder) to be renamed
			TreeNode selectedNode = _kotoliForm.BrowserView.SelectedNode;
			if (selectedNode == null || (selectedNode.Tag == null)) { return;}

			// show input box and read new folder name
			NewFolderNameForm frm;
			string newFolderName;
			using (frm = new NewFolderNameForm())
			{
				// The dialog is prefilled with the folder's last path segment, e.g. "Work" for a
				// Tag of "C:\memo\Work".
				frm.SetDefaultText = Path.GetFileName(selectedNode.Tag as string);
				DialogResult result = frm.ShowDialog();
				if (result != DialogResult.OK)
					{
						return;
					}
				newFolderName = frm.NewFolderName;
			}

			// change the item's name
			RenameFolder(folderPath, newFolderName);
		} // RenameFolder()
		
		public void RenameFolder(string folderPath, string newFolderName)
		{
			// check precondition
			if (!MemoRootExists()) return;

			// change the item's name
			bool isExactMatch;
			// Looked up before the move, while the node's Tag still matches folderPath; the new
			// name is joined to the same parent directory.
			TreeNode selectedNode = FindNodeByFilePath(folderPath, out isExactMatch);
			string newFolderPath = Path.Combine(Path.GetDirectoryName(folderPath), newFolderName);
			try
			{
				// Only IOException is caught here; the error is shown and neither the tree node
				// nor _memoPath is touched.
				Directory.Move(folderPath, newFolderPath);
			}
			catch (IOException exception)
			{
				_kotoliForm.AlertError(exception.Message);
				return;
			}
			// After the folder moves on disk, the open memo's path is rewritten and the node's
			// Text and Tag are updated, so later saves and lookups use the new location.
			MoveMemoWithFolder(folderPath, newFolderPath);
			selectedNode.Text = newFolderName;
			selectedNode.Tag = newFolderPath;

			// update view to let the user notice the renamed folder
			// NOTE: the following two lines are a cure for a bug on Vista.
			if (_kotoliForm.BrowserView.SelectedNode.Nodes.Count <= 0)
			{ _kotoliForm.BrowserView.SelectedNode.Nodes.Add(new TreeNode()); }
			_kotoliForm.BrowserView.SelectedNode.Collapse();
			_kotoliForm.BrowserView.SelectedNode = selectedNode;
		} // RenameFolder(string,string)

		// the open memo moves with its folder
		public void MoveMemoWithFolder(string folderPath, string newFolderPath)
		{
			// The trailing separator keeps sibling folders that share a prefix from matching.
			// Renaming "C:\m\a" to "C:\m\b" turns "C:\m\a\x.txt" into "C:\m\b\x.txt" but leaves
			// "C:\m\ab\x.txt" alone.
			if (_memoPath != null && _memoPath.StartsWith(folderPath + Path.DirectorySeparatorChar))
			{
				_memoPath = newFolderPath + _memoPath.Substring(folderPath.Length);
			}
		} // MoveMemoWithFolder()
		

		public void DeleteNode(string filePath){
			if (filePath == null) {return;}
			if (!MemoRootExists()) return;
			if (filePath == _config.memoFolderPath) {//メモ置き場だった場合は終了
				_kotoliForm.AlertWarning(KotoliForm.MemoFolderCannotDeleteMessage);
				return;
			}

			// ask the user
			string message = string.Format(KotoliForm.ConfirmDeleteMessage,
				Path.GetFileNameWithoutExtension(filePath));
			// Button2, the No answer, is the default, so pressing Enter keeps the item.
			DialogResult result = _kotoliForm.ShowMessageBox(
				message, MessageBoxButtons.YesNo,
				MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
			if (result != DialogResult.Yes) { return; }

			// delete file/folder
			try
			{
				// A path that is not an existing file is treated as a folder and removed with all
				// its contents.
				if (File.Exists(filePath))
				{
					File.Delete(filePath);
				}
				else
				{	// 指定されたディレクトリが存在しなければ、DirectoryNotFoundExceptionが返ってくる。。
					Directory.Delete(filePath, true/*recursive*/);
				}

				// update display
				_kotoliForm.BrowserView.SelectedNode.Remove();
				// After deletion the tree selection moves to the deleted item's parent folder and
				// the editor is reset to an empty, pathless memo.
				_kotoliForm.SelectedNodePath = Path.GetDirectoryName(filePath);
				ClearMemoInfo();
			}
			catch (IOException exception)
			{
				_kotoliForm.AlertError(exception.Message);
			}
			catch (UnauthorizedAccessException exception)
			{
				_kotoliForm.AlertError(exception.Message);
			}
		} // DeleteNode()
		
		/// <summary>
		/// Starts a new memo from the template. A dirty memo is first offered for saving: Yes saves
		/// it, No discards the changes, Cancel aborts the new memo.
		/// </summary>
		public void CreateMemo()
		{
			// check precondition
			if (!MemoRootExists()) return;

			// save the current memo if it is dirty
			if (_kotoliForm.Azuki.Document.IsDirty)
			{
				DialogResult result = _kotoliForm.ShowMessageBox(
					KotoliForm.SaveDialogMessage,
					MessageBoxButtons.YesNoCancel,
					MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
				if (result == DialogResult.Yes)
				{
					SaveMemo();
				}
				else if (result == DialogResult.Cancel)
				{
					return;
				}
			}
			// create new document
			ClearMemoInfo(CreateDefaultMemoText(_templateText));	// it also invokes TreeView.SelectedNodeChanged event

			// set memo path
			TreeNode selectedNode = _kotoliForm.BrowserView.SelectedNode;
			// The new memo gets its path at once, named from the first line of the template text
			// just shown. A selected folder is used directly; a selected file contributes its
			// folder.
			if (Directory.Exists(selectedNode.Tag as string))
				_memoPath = MakeMemoFileName(selectedNode.Tag as string);
			else
				_memoPath = MakeMemoFileName(Path.GetDirectoryName(selectedNode.Tag as string));
		} // CreateMemo()

		/// <summary>
		/// Every "#date" in the template becomes today's date in the configured format; with
		/// "yyyy/MM/dd" a template line "#date" becomes a date such as 2024/01/31.
		/// </summary>
		private string CreateDefaultMemoText(string templateStr)
		{
		  string dateStr = DateTime.Now.ToString(_config.dateFormat);
		  return templateStr.Replace("#date",dateStr);
		} // CreateDefaultMemoText()

		/// <summary>
		/// Reads a memo into the editor after detecting its encoding and BOM. Asking for the memo
		/// that is already open returns early, so unsaved edits in it are kept rather than
		/// reloaded.
		/// </summary>
		public void OpenMemo(string memoPath)
		{
			if (memoPath == null) { throw new ArgumentNullException("memoPath"); }
			if (!MemoRootExists()) return;

			// do nothing if it is same as the current memo.
			if (memoPath == _memoPath) { return; }

			// read the text
			try
			{
				KotoliDocument doc = null;
				// The analyzer returns the encoding and reports through _withBom whether a BOM was
				// present; both are kept so SaveMemo can write the file back the same way.
				_encoding = Sgry.EncodingAnalyzer.Analyze(memoPath, out _withBom);
				using (StreamReader reader = new StreamReader(memoPath, _encoding))
				{
					doc = new KotoliDocument(reader.ReadToEnd(), _encoding);
				}
				ShowDocument(doc); // it also invokes TreeView.SelectedNodeChanged event
				// _memoPath changes only after the document has been read and shown, so a failed
				// read leaves the previous path in place.
				_memoPath = memoPath;
			}
			catch (ArgumentException)
			{
				// An ArgumentException raised while detecting or reading is reported as a binary
				// file that cannot be opened.
				_kotoliForm.AlertError(CannotOpenBinaryFileMessage);
			}
			catch (IOException exception)
			{
				_kotoliForm.AlertError(exception.Message);
			}
		} // OpenMemo()

		/// <summary>
		/// Writes the editor text to disk and updates the tree. A clean document is not saved. The
		/// file name is rebuilt from the first line on every save, and when it differs from the
		/// current path the existing file is moved first.
		/// </summary>
		public void SaveMemo()
		{
			// check precondition
			if (!MemoRootExists()) return;
			if (!_kotoliForm.Azuki.Document.IsDirty) { return; }

			// decide new file name
			TreeNode oldNode;
			bool isExact;
			// oldNode is the tree node of the file's previous name and is removed once the new
			// node is in place; it stays null for a memo with no path or whose node cannot be
			// found exactly.
			if (_memoPath == null)
			{// if new memo is being saved for the first time,
				oldNode = null;
			}
			else
			{// if not, we had better rename it if needed
				oldNode = FindNodeByFilePath(_memoPath, out isExact);
				if (!isExact) { oldNode = null; }
			}
			TreeNode newNode = new TreeNode();

			// try to save the memo
			try
			{
				// 保存先パスを決め、実際に保存する。
				// 必要ならファイル名も変更する。
				string memoDirPath;
				// The folder comes from the memo's existing path if it has one, otherwise from the
				// selected node: the node itself if it is a folder, else its parent.
				if (_memoPath != null)
				{  // when the document has already been set some path,
					memoDirPath = Path.GetDirectoryName(_memoPath);
				}
				else if (Directory.Exists(_kotoliForm.SelectedNodePath))
				{
					memoDirPath = _kotoliForm.SelectedNodePath;
				}
				else
				{
					memoDirPath = Path.GetDirectoryName(_kotoliForm.SelectedNodePath);
				}
				string newFilePath = MakeMemoFileName(memoDirPath);
				// The File.Exists test covers a memo from CreateMemo, which already has a path
				// that was never written; there is nothing to move, so the file is created at the
				// new name.
				if (_memoPath != null && _memoPath != newFilePath && File.Exists(_memoPath))
				{
					File.Move(_memoPath, newFilePath);
				}
				_memoPath = newFilePath;
				// ファイルに書き出す
				WriteMemoToFile(_kotoliForm.Azuki.Text, _memoPath, _encoding, _withBom);

				// リストにファイル情報を表示させる
				TreeNode dirNode = FindNodeByFilePath(_memoPath, out isExact);
				// A search for the new file path may match nothing exactly and stop at the closest
				// folder node; an exact match is the file's own node, so its parent is used as the
				// folder.
				if (isExact)
				{  // if the direcotry has just same name, treat it as its parent directory.
									dirNode = dirNode.Parent;
				}
				TreeNodeCollection nodeList = dirNode.Nodes;
				dirNode.Expand();

				newNode.Text = Path.GetFileNameWithoutExtension(_memoPath);
				newNode.Tag = _memoPath;
				int i;
				// Inserts the new node in name order among file nodes, skipping folder nodes. It
				// goes before the first file node whose text sorts at or after it. An equal name
				// marks that node as the old one to remove, which avoids duplicate entries when
				// saving under an unchanged name.
				for (i = 0; i < nodeList.Count; i++)
				{
					int cmp = nodeList[i].Text.CompareTo(newNode.Text);
					if (Directory.Exists(nodeList[i].Tag as string)) { continue; }
					if (0 <= cmp)
					{
						if (cmp == 0)
						{
							oldNode = nodeList[i];
						}
						nodeList.Insert(i, newNode);
						break;
					}
				}
				// After an Insert the count grows, so i is below it; equality here means no place
				// was found and the node is appended at the end.
				if (i == nodeList.Count) { nodeList.Add(newNode); }
				_kotoliForm.BrowserView.SelectedNode = newNode;
				
				if (oldNode != null)
				{
					oldNode.Remove();
				}

				// とりあえず汚れのフラグを除去しておきましょうか
				_kotoliForm.Azuki.Document.IsDirty = false;
			}
			catch (IOException exception)
			{
				_kotoliForm.AlertError(exception.Message);
			}
		} // SaveMemo()

		/// <summary>
		/// Resets the editor to an empty document and clears the path, BOM flag and encoding back
		/// to the configured default.
		/// </summary>
		private void ClearMemoInfo()
		{
			ShowDocument(new KotoliDocument());
			_memoPath = null;
			_withBom = false;
			_encoding = _config.defaultEncoding;
		} // ClearMemoInfo()

		private void ClearMemoInfo(string defaultText)
		{
			KotoliDocument doc = new KotoliDocument(defaultText, _config.defaultEncoding);
			ShowDocument(doc); // it also invokes TreeView.SelectedNodeChanged event
			// After the template is shown, the caret is placed at column 0 of the last line,
			// LineCount - 1.
			_kotoliForm.Azuki.Document.SetCaretIndex(_kotoliForm.Azuki.Document.LineCount - 1, 0);
			_memoPath = null;
			_withBom = false;
			_encoding = _config.defaultEncoding;
		} // ClearMemoInfo()

		/// <summary>
		/// Every document shown goes through here so the form's dirty-state handler is attached to
		/// it; the direct call brings the form in line with the new document's current state before
		/// any change event has fired.
		/// </summary>
		private void ShowDocument(KotoliDocument doc)
		{
			_kotoliForm.Azuki.Document = doc;
			doc.DirtyStateChanged += _kotoliForm.Document_DirtyStateChanged;
			_kotoliForm.Document_DirtyStateChanged(doc, EventArgs.Empty);	// the Save item follows the memo shown
		} // ShowDocument()

		/// <summary>
		/// Guard used at the start of most actions: if the memo root folder is missing, it warns
		/// and returns false, and the caller stops.
		/// </summary>
		private bool MemoRootExists()
		{
			if (!Directory.Exists(_kotoliForm.MemoRootPath))
			{
				_kotoliForm.AlertWarning(KotoliForm.MemoRootNotFoundMessage);
				return false;
			}
			return true;
		} // MemoRootExists()

		/// <summary>
		/// FileMode.Create truncates an existing file, and FileShare.Read lets other readers open
		/// it while it is written. When withBom is set, the mark for UTF-8, UTF-16 little-endian or
		/// UTF-16 big-endian is written before the text; any other encoding with withBom set
		/// throws.
		/// </summary>
		private static void WriteMemoToFile(string content, string memoPath, Encoding encoding, bool withBom)
		{
		    using (FileStream fs = new FileStream(memoPath, FileMode.Create, FileAccess.Write, FileShare.Read))
		    {
				byte[] data = encoding.GetBytes(content);
				if (withBom)
				{
					byte[] bom;
					if (encoding == Encoding.UTF8)
					{
						bom = new byte[3] {0xEF, 0xBB, 0xBF};
					}
					else if (encoding == Encoding.Unicode)
					{
						bom = new byte[2] {0xFF, 0xFE};
					}
					else if (encoding == Encoding.BigEndianUnicode)
					{
						bom = new byte[2] {0xFE, 0xFF};
					}
					else
					{
						throw new Exception("invalid state: encoding.WebName=[" + encoding.WebName + "], withBom=[" + withBom + "]");
					}
					fs.Write(bom, 0, bom.Length);
				}
				fs.Write(data, 0, data.Length);
			}
		} // WriteMemoToFile()

		public void InsertDate()
		{
			try
			{
				string dateStr = DateTime.Now.ToString(_config.dateFormat);
				// The date string is formatted with the configured format and handed to the
				// document's Replace; an invalid format surfaces as a FormatException shown in a
				// message box.
				_kotoliForm.Azuki.Document.Replace(dateStr);
			}
			catch (FormatException e)
			{
				MessageBox.Show(e.ToString(), "UNEXPECTED EXCEPTION", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
			}
		} // InsertDate()

		public void ShowConfigForm()
		{
			// The selected path is captured before the root path is reassigned and selected again
			// afterward; the settings are saved only when the dialog returns OK.
			string selectedNodePath = _kotoliForm.SelectedNodePath;
			_config.textFont = _kotoliForm.Azuki.Font;
			using (KotoliConfigForm frm = new KotoliConfigForm(_config))
			{
				DialogResult result = frm.ShowDialog();
				if (result != DialogResult.OK)
				{
					return;
				}
				_kotoliForm.Azuki.Font = frm.TextFont;
				_config.memoFolderPath = frm.MemoFolder;
				_kotoliForm.MemoRootPath = _config.memoFolderPath;
				if (selectedNodePath != null)
				{
					_kotoliForm.SelectedNodePath = selectedNodePath;
				}

				SaveConfig();
			}
		} // ShowConfigForm()
		

		//-------------------------
		// member methods - configuration
		//-----------------------------

		public void LoadConfig()
		{
			string fontName = null;
			int fontSize = 10;
			string lastSelectedFile = _kotoliForm.SelectedNodePath;

			// Kotoli.iniの読み込みを行う
			try
			{
				// Any failure loading the ini file is ignored; every Get below then falls back to
				// its default.
				_kotoliForm._ini.Load(IniPath, Encoding.UTF8);
			}
			catch
			{ /* ファイルがなくても放っておく */ }

			// デフォルト値の準備
			fontName = _kotoliForm._ini.Get("Kotoli", "FontName", null);
			fontSize = _kotoliForm._ini.Get<int>("Kotoli", "FontSize", 10);
			_config.memoFolderPath = _kotoliForm._ini.Get<string>("Kotoli", "MemoFolderPath", null);
			_config.dateFormat = _kotoliForm._ini.Get("Kotoli", "DateFormat", null);
			_config.TabWidth = _kotoliForm._ini.Get<int>("Kotoli", "TabWidth", 4);
			_config.AutoLayout = _kotoliForm._ini.Get<bool>("Kotoli", "AutoLayout", true);
			_config.WordWrap = _kotoliForm._ini.Get<bool>("Kotoli", "WordWrap", true);
			_config.ShowHRuler = _kotoliForm._ini.Get<bool>("Kotoli", "ShowHRuler", true);
			_config.ShowLineNumber = _kotoliForm._ini.Get<bool>("Kotoli", "ShowLineNumber", false);
			_kotoliForm.Left = _kotoliForm._ini.Get<int>("Kotoli", "WindowLeft", 0);
			_kotoliForm.Top = _kotoliForm._ini.Get<int>("Kotoli", "WindowTop", 0);
			_kotoliForm.Width = _kotoliForm._ini.Get<int>("Kotoli", "WindowWidth", 240);
			_kotoliForm.Height = _kotoliForm._ini.Get<int>("Kotoli", "WindowHeight", 294);
			_config.SplitterPos = _kotoliForm._ini.Get<int>("Kotoli", "SplitterPos", 100);
			bool isVertical = _kotoliForm._ini.Get<bool>("Kotoli", "IsVertical", false);
			// IsVertical selects the layout: the tree is docked at the top with SplitterPos as its
			// height, or at the left with SplitterPos as its width. SaveConfig writes the same
			// pair back from the dock style.
			if (isVertical)
			{
				_kotoliForm.BrowserView.Dock = DockStyle.Top;
				_kotoliForm.BrowserView.Height = _config.SplitterPos;
				_kotoliForm.Splitter.Dock = DockStyle.Top;
				_kotoliForm.Splitter.Height = 4;
			}
			else
			{
				_kotoliForm.BrowserView.Dock = DockStyle.Left;
				_kotoliForm.BrowserView.Width = _config.SplitterPos;
				_kotoliForm.Splitter.Dock = DockStyle.Left;
				_kotoliForm.Splitter.Width = 4;
			}
			// Any stored value other than "Maximized", including "Minimized", opens the window in
			// the normal state.
			string windowState = _kotoliForm._ini.Get<string>("Kotoli", "WindowState", "Normal");
			if (windowState == "Maximized")
			{
				_kotoliForm.WindowState = FormWindowState.Maximized;
			}
			else
			{
				_kotoliForm.WindowState = FormWindowState.Normal;
			}
			// 設定されていないパラメータにデフォルト値を入れる
			if (fontName != null)
			{
				// Without a stored font name, the stored size is ignored and a 10-point generic
				// sans-serif font is used.
				_config.textFont = new System.Drawing.Font(fontName, fontSize, System.Drawing.FontStyle.Regular);
			}
			else
			{
				_config.textFont = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, 10, System.Drawing.FontStyle.Regular);
			}
			if (_config.memoFolderPath == null)
			{
				// 実行ファイルを含むディレクトリにKotoliRootが作られる。
				var assembly = Assembly.GetExecutingAssembly();
				string fullPath = assembly.GetModules()[0].FullyQualifiedName;
				string myDir = Path.GetDirectoryName(fullPath);
				_config.memoFolderPath =  Path.Combine(myDir, "KotoliRoot");
			}
			
			//日付書式文字列が空白やnullだった場合、強制的にデフォルトの文字列にする。
			try
			{
				// ToString throws FormatException for an invalid pattern; a null format does not
				// throw, so blank and null values are rejected explicitly. Either way the format
				// falls back to "yyyy/MM/dd".
				DateTime.Now.ToString(_config.dateFormat);
				if (String.IsNullOrWhiteSpace(_config.dateFormat)) { throw new ApplicationException(); }
			}
			catch
			{
				_config.dateFormat = "yyyy/MM/dd";
			}
			// アプリケーションに反映する
			_kotoliForm.Azuki.TabWidth = _config.TabWidth;
			_kotoliForm.Azuki.Font = _config.textFont;
			_kotoliForm.Azuki.ShowsHRuler = _config.ShowHRuler;
			_kotoliForm.Azuki.ShowsLineNumber = _config.ShowLineNumber;
			_kotoliForm.MemoRootPath = _config.memoFolderPath;
			_kotoliForm.miViewAutoLayout.Checked = _config.AutoLayout;
			_kotoliForm.miWordWrap.Checked = _config.WordWrap;

			// The selection taken at entry is reapplied after MemoRootPath is assigned.
			if (lastSelectedFile != null)
			{
				_kotoliForm.SelectedNodePath = lastSelectedFile;
			}
		} // LoadConfig()

		public void SaveConfig()
		{
			try
			{
				_config.textFont = _kotoliForm.Azuki.Font;
				
				_kotoliForm._ini.Set<string>("Kotoli", "FontName", _config.textFont.Name);
				// The size is truncated to an integer, so a 10.5-point font is stored as 10 and
				// reloaded at that size.
				_kotoliForm._ini.Set<int>("Kotoli", "FontSize", (int) _config.textFont.Size);
				_kotoliForm._ini.Set<string>("Kotoli", "MemoFolderPath", _config.memoFolderPath);
				_kotoliForm._ini.Set<string>("Kotoli", "DateFormat", _config.dateFormat);
				_kotoliForm._ini.Set<int>("Kotoli", "TabWidth", _config.TabWidth);
				_kotoliForm._ini.Set<bool>("Kotoli", "AutoLayout", _config.AutoLayout);
				_kotoliForm._ini.Set<bool>("Kotoli", "WordWrap", _config.WordWrap);
				_kotoliForm._ini.Set<bool>("Kotoli", "ShowHRuler", _kotoliForm.Azuki.ShowsHRuler);
				_kotoliForm._ini.Set<bool>("Kotoli", "ShowLineNumber", _kotoliForm.Azuki.ShowsLineNumber);
				_kotoliForm._ini.Set<FormWindowState>("Kotoli", "WindowState", _kotoliForm.WindowState);
				_kotoliForm._ini.Set<int>("Kotoli", "WindowLeft", _kotoliForm.Left);
				_kotoliForm._ini.Set<int>("Kotoli", "WindowTop", _kotoliForm.Top);
				_kotoliForm._ini.Set<int>("Kotoli", "WindowWidth", _kotoliForm.Width);
				_kotoliForm._ini.Set<int>("Kotoli", "WindowHeight", _kotoliForm.Height);
				if (_kotoliForm.BrowserView.Dock == DockStyle.Left)
				{
					_kotoliForm._ini.Set<bool>("Kotoli", "IsVertical", false);
				}
				else if (_kotoliForm.BrowserView.Dock == DockStyle.Top)
				{
					_kotoliForm._ini.Set<bool>("Kotoli", "IsVertical", true);
				}
				else
				{
					// ここに来るとしたら何か異常
					_kotoliForm._ini.Set<bool>("Kotoli", "IsVertical", false);
				}
				int splitterPos;
				// The splitter position is the tree's height when it is docked at the top and its
				// width otherwise, matching how LoadConfig applies it.
				if (_kotoliForm.BrowserView.Dock == DockStyle.Top)
				{
					splitterPos = _kotoliForm.BrowserView.Height;
				}
				else
				{
					splitterPos = _kotoliForm.BrowserView.Width;
				}
				_kotoliForm._ini.Set<int>("Kotoli", "SplitterPos", splitterPos);

				_kotoliForm._ini.Save(IniPath, Encoding.UTF8, "\r\n");
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message);
			}
		} // SaveConfig()


		//
		// member methods - tools
		//
		private string MemoRootPath
		{
			get {
				return _kotoliForm.MemoRootPath;
			}
		}

		/// <summary>
		/// INIファイルのフルパスを返す。
		/// INIファイルがどこにあるかわからない場合は、
		/// 本プログラムがあるフォルダを基準にして探す。
		/// </summary>
		private string IniPath
		{
			// Computed once from the executable's directory and cached in _iniPath for later loads
			// and saves.
			get {
				if (_iniPath == null)
				{
					// 実行ファイルを含むディレクトリを探してそれを返す。
					Assembly myAssembly = Assembly.GetExecutingAssembly();
					string fullPath = myAssembly.GetModules()[0].FullyQualifiedName;
					string myDir = Path.GetDirectoryName(fullPath);
					_iniPath = Path.Combine(myDir, "Kotoli.ini");
				}
				return _iniPath;
			}
		}

		// returns exact match, or if can't find exact match, returns 
		// parent directory closest to the file.
		private TreeNode FindNodeByFilePath(string filePath, out bool exactMatch)
		{
			// Walks the tree from the first child of the root. A node whose Tag equals filePath,
			// or is a folder prefix of it, is descended into; otherwise the search moves to the
			// next sibling. It returns the exact node, or the deepest folder node containing the
			// path, or the parent when the siblings run out.
			exactMatch = false;

			// decide root node
			TreeNode root = _kotoliForm.BrowserView.Nodes[0];
			// A root with no children, or whose first child has no Tag, is returned as the closest
			// folder; in the latter case an exact match is reported only when filePath is the
			// root's own path.
			if (root.Nodes.Count <= 0) { return root; }
			TreeNode node = root.Nodes[0];
			if (node.Tag == null)
			{  // 先頭のノードのTreeNodeがnullでも、ファイルがメモルートフォルダ直下にある可能性がある
				if (filePath == root.Tag as string) { exactMatch = true; }
				return root;
			}

			while(true)
			{
				// For "R\a\b.txt", a node tagged "R\a" matches through the "R\a\" prefix and the
				// walk descends, while "R\ab" does not match and the walk moves on to its next
				// sibling.
				if (filePath == (string)node.Tag || filePath.StartsWith(node.Tag as string + Path.DirectorySeparatorChar))
				{
					if (filePath.Length == (node.Tag as string).Length)
					{
						exactMatch = true;
						break;
					}
					// A node with no children, or whose first child has no Tag, ends the descent
					// and that node is returned as the closest folder.
					if (node.Nodes.Count <= 0 || node.Nodes[0].Tag == null) { break; }
					node = node.Nodes[0];
				}
				else
				{
					if (node.Parent.Nodes.Count <= node.Index + 1) { return node.Parent; }
					node = node.Parent.Nodes[node.Index + 1];
				}
			}

			return node;
		}

		/// <summary>
		/// Builds "&lt;dir&gt;\&lt;first line&gt;.txt" from the editor's first line with characters
		/// unusable in file names dropped; an empty result becomes "Untitled". Taken names get
		/// "-1", "-2" and so on, except the current memo's own path, which is reused so an
		/// unchanged name keeps its file.
		/// </summary>
		private string MakeMemoFileName(string dirPath)
		{
			char ch;
			string memoName;
			StringBuilder filteredName = new StringBuilder(32);
			int i = 0;
			memoName = _kotoliForm.Azuki.Document.GetLineContent(0);
			for (i = 0; i < memoName.Length; i++)
			{
				ch = memoName[i];
				if (!IsBadCharForFileName(ch))
				{
					filteredName.Append(ch);
				}
			}
			if (filteredName.Length == 0)
			{
				filteredName.Append(DefaultMemoName);
			}
			string fullPath = Path.Combine(dirPath, filteredName.ToString()) + ".txt";
			int index = 0;
			while (File.Exists(fullPath) && (fullPath != _memoPath))
			{
				// Index is checked before it is incremented, so suffixes "-1" through "-65" are
				// tried before the exception is thrown.
				if(64/*this number has no meaning, i randomly wrote it*/ < index)
				{
					throw new FileNotFoundException("There are too many UntitledXX files.");
				}
				index++;
				fullPath = Path.Combine(dirPath, filteredName.ToString()) + "-" + index + ".txt";
			}
			return fullPath;
		}

		/// <summary>
		/// Control characters and the nine characters listed below are dropped; spaces and dots
		/// pass through, so "a: b?" becomes "a b".
		/// </summary>
		private bool IsBadCharForFileName(char ch)
		{
			if (char.IsControl(ch)) { return true; }
			if (ch == '\\' || ch == '/' || ch == ':' || ch == '*' || ch == '?' || ch == '"' || ch == '<' || ch == '>' || ch == '|')
			{
				return true;
			}
			return false;
		} // IsBadCharForFileName()
	}
}
