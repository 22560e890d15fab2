/*
 * Runs the main window of a memo editor: a tree of memo folders and .txt files, docked left or
 * top, beside a text editor, with a find bar that starts hidden. Each tree node keeps its file or
 * folder path in Tag. Choosing a file node passes that path to the logic object's OpenMemo.
 * Saving, creating, deleting, renaming and config go through that same object. Folder nodes are
 * listed from disk each time they expand, and a blank child gives unopened folders an expander. A
 * modified memo blocks tree selections made by the user until a save prompt, started when the tree
 * gains focus, has been answered; cut and copy of nodes share `_selectedNode` and `_isCopy` until
 * a paste succeeds.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;

using Sgry;
using Sgry.Azuki;
using Sgry.Azuki.Highlighter;
using Sgry.Azuki.Windows;
using Microsoft.WindowsCE.Forms;

namespace Kotoli
{
    /// <summary>
    /// The form creates its own controls in InitializeComponents. The constructor then wires events
    /// and editor key bindings. The editor, tree and splitter are exposed through public
    /// properties, and the layout methods reach the controls through them.
    /// </summary>
    internal class KotoliForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Matches Control.Focus, which returns bool, so AskUserAndSaveMemo can pass the editor's
        /// Focus to Invoke; ThreadStart only fits methods returning void.
        /// </summary>
        private delegate bool FocusDelegate();

        /// <summary>
        /// Display text of the single root node made by the MemoRootPath setter; the root's real
        /// folder path lives in its Tag.
        /// </summary>
        public static string MemoRootNodeName = "Memo";
        /// <summary>
        /// These messages are English defaults. Localize passes each one by ref so the resource
        /// file can replace it in place, which needs fields rather than constants.
        /// </summary>
        public static string SaveDialogMessage = "Memo has been modified but not saved.\nDo you save memo?";
        /// <summary>
        /// Holds a {0} placeholder, so it has to go through string.Format with the node name as
        /// argument.
        /// </summary>
        public static string ConfirmDeleteMessage = "Are you sure you want to delete '{0}'?";
        public static string MemoFolderCannotDeleteMessage = "Memo folder can not be deleted.";
        public static string MemoRootNotFoundMessage = "Memo folder is not set properly. Please set it first in Option dialog through Tool menu.";
        public static string NotImplementMessage = "Not Implement yet.";
        public static string InvalidSelectionMessage = "Invalid Selection";
        public static string InvalidDirectoryNameMessage = "Invalid Directory Name";

        private MainMenu mainMenu;
        private TreeView browserView;
        private Splitter splitter;
        private AzukiControl azukiControl;
        /// <summary>
        /// Top-level Save item, enabled only while the editor document is dirty, kept in step by
        /// Document_DirtyStateChanged.
        /// </summary>
        private MenuItem miSave;
        /// <summary>
        /// Second top-level item; it holds the File, Edit, Tool, View and Help submenus.
        /// </summary>
        private MenuItem miMenu;

        /// <summary>
        /// The soft input panel; its EnabledChanged event resizes layoutPanel so the controls stay
        /// above the keyboard.
        /// </summary>
        private InputPanel inputPanel;
        /// <summary>
        /// Parent of the tree, splitter, editor and find bar, so one resize of this panel moves
        /// them all.
        /// </summary>
        private Panel layoutPanel;

        private MenuItem miFile;
        private MenuItem miFileNew;
        private MenuItem miFileNewFolder;
        private MenuItem miFileSave;
        private MenuItem miFileSplit;
        private MenuItem miFileExit;
        private MenuItem miEdit;
        private MenuItem miEditUndo;
        private MenuItem miEditRedo;
        private MenuItem miEditSep1;
        private MenuItem miEditCut;
        private MenuItem miEditCopy;
        private MenuItem miEditPaste;
        private MenuItem miEditSelectall;
        private MenuItem miEditSep2;
        private MenuItem miEditFind;
        private MenuItem miEditSep3;
        private MenuItem miEditInsertdate;
        private MenuItem miTool;
        private MenuItem miToolOption;
        private MenuItem miView;
        /// <summary>
        /// Its check mark mirrors `_logic._config.AutoLayout`; ToggleAutoLayout and SetAutoLayout
        /// keep the two equal.
        /// </summary>
        public  MenuItem miViewAutoLayout;
        public  MenuItem miWordWrap;
        private MenuItem miToggleScreen;
        private MenuItem miToggleLayout;
        private MenuItem miHelp;
        private MenuItem miHelpAbout;
        private ContextMenu cmMenu;
        private MenuItem cmCut;
        private MenuItem cmCopy;
        private MenuItem cmPaste;
        private MenuItem cmSelectall;
        private MenuItem cmSep1;
        private MenuItem cmInsertdate;
        private ContextMenu bvMenu;
        private MenuItem bvCut;
        private MenuItem bvCopy;
        private MenuItem bvPaste;
        private MenuItem bvSep1;
        private MenuItem bvRename;
        private MenuItem bvCreateNode;
        private MenuItem bvDeleteNode;
        /// <summary>
        /// Bottom strip with the find box and buttons, shown by ShowFindPanel and hidden by Escape
        /// in the find box.
        /// </summary>
        private Panel SearchPanel;
        /// <summary>
        /// A one-line editor control holding the search text; Return and Tab are not accepted as
        /// input, so the key bindings set in the constructor can use them.
        /// </summary>
        private AzukiControl FindBox;
        private Label FindLabel;
        private Button Prev;
        private Button Next;

        KotoliLogic _logic;
        /// <summary>
        /// Node clipboard mode: null means nothing cut or copied, true means copy, false means cut
        /// (move). A successful paste resets it to null.
        /// </summary>
        Boolean? _isCopy = null;
        /// <summary>
        /// Source node of the last cut or copy, not the tree's current selection; the paste target
        /// is read from browserView.SelectedNode.
        /// </summary>
        TreeNode _selectedNode = null;
        /// <summary>
        /// Set while a save prompt is pending or open, so repeated tree focus events start only one
        /// timer and one dialog.
        /// </summary>
        Boolean _isAskingToUser = false;
        /// <summary>
        /// Holds the one-shot prompt timer in a field so it stays referenced until its callback has
        /// run.
        /// </summary>
        System.Threading.Timer _timer;
        /// <summary>
        /// Range of the last match. Next searches from its End and Prev up to its Begin.
        /// ShowFindPanel resets it to an empty range at the caret.
        /// </summary>
        SearchResult _lastFound = null;
        
        public Sgry.Ini _ini;

        /// <summary>
        /// Creates every control and menu item, sets text, size and docking, and builds the menu
        /// trees. Most Click handlers are attached later in the constructor; only tree selection
        /// and Load are wired here.
        /// </summary>
        private void InitializeComponents()
        {
            this.mainMenu = new System.Windows.Forms.MainMenu();
            this.browserView = new System.Windows.Forms.TreeView();
            this.splitter = new System.Windows.Forms.Splitter();
            this.azukiControl = new Sgry.Azuki.Windows.AzukiControl();
            this.miSave = new System.Windows.Forms.MenuItem();
            this.miMenu = new System.Windows.Forms.MenuItem();
            this.miFile = new System.Windows.Forms.MenuItem();
            this.miEdit = new System.Windows.Forms.MenuItem();
            this.miTool = new System.Windows.Forms.MenuItem();
            this.miHelp = new System.Windows.Forms.MenuItem();
            this.miFileNew = new System.Windows.Forms.MenuItem();
            this.miFileNewFolder = new System.Windows.Forms.MenuItem();
            this.miFileSave = new System.Windows.Forms.MenuItem();
            this.miFileSplit = new System.Windows.Forms.MenuItem();
            this.miFileExit = new System.Windows.Forms.MenuItem();
            this.miEditCut = new System.Windows.Forms.MenuItem();
            this.miEditCopy = new System.Windows.Forms.MenuItem();
            this.miEditPaste = new System.Windows.Forms.MenuItem();
            this.miEditSelectall = new System.Windows.Forms.MenuItem();
            this.miEditSep1 = new System.Windows.Forms.MenuItem();
            this.miEditUndo = new System.Windows.Forms.MenuItem();
            this.miEditRedo = new System.Windows.Forms.MenuItem();
            this.miEditSep2 = new System.Windows.Forms.MenuItem();
            this.miEditFind = new System.Windows.Forms.MenuItem();
            this.miEditSep3 = new System.Windows.Forms.MenuItem();
            this.miEditInsertdate = new System.Windows.Forms.MenuItem();
            this.miToolOption = new System.Windows.Forms.MenuItem();
            this.miView = new System.Windows.Forms.MenuItem();
            this.miViewAutoLayout = new System.Windows.Forms.MenuItem();
            this.miWordWrap = new System.Windows.Forms.MenuItem();
            this.miToggleScreen = new System.Windows.Forms.MenuItem();
            this.miToggleLayout = new System.Windows.Forms.MenuItem();
            this.miHelpAbout = new System.Windows.Forms.MenuItem();
            this.cmMenu = new System.Windows.Forms.ContextMenu();
            this.cmCopy = new System.Windows.Forms.MenuItem();
            this.cmCut = new System.Windows.Forms.MenuItem();
            this.cmPaste = new System.Windows.Forms.MenuItem();
            this.cmSelectall = new System.Windows.Forms.MenuItem();
            this.cmSep1 = new System.Windows.Forms.MenuItem();
            this.cmInsertdate = new System.Windows.Forms.MenuItem();
            this.bvMenu = new System.Windows.Forms.ContextMenu();
            this.bvCut = new System.Windows.Forms.MenuItem();
            this.bvCopy = new System.Windows.Forms.MenuItem();
            this.bvPaste = new System.Windows.Forms.MenuItem();
            this.bvSep1 = new System.Windows.Forms.MenuItem();
            this.bvCreateNode = new System.Windows.Forms.MenuItem();
            this.bvDeleteNode = new System.Windows.Forms.MenuItem();
            this.bvRename = new System.Windows.Forms.MenuItem();
            this.SearchPanel = new System.Windows.Forms.Panel();
            this.Next = new System.Windows.Forms.Button();
            this.Prev = new System.Windows.Forms.Button();
            this.FindBox = new Sgry.Azuki.Windows.AzukiControl();
            this.FindLabel = new System.Windows.Forms.Label();

            // Layout stays suspended until the matching ResumeLayout calls at the end, so docking
            // is worked out once with all controls present.
            this.SearchPanel.SuspendLayout();
            this.layoutPanel = new System.Windows.Forms.Panel();
            this.inputPanel = new Microsoft.WindowsCE.Forms.InputPanel();
            this.SuspendLayout();
            // 

            // mainMenu
            // 
            this.mainMenu.MenuItems.Add(this.miSave);
            // The main menu has only two top-level entries: Save acts directly, and Menu opens the
            // submenus.
            this.mainMenu.MenuItems.Add(this.miMenu);

            // browserView
            // 
            this.browserView.Location = new System.Drawing.Point(0, 0);
            this.browserView.Name = "browserView";
            this.browserView.Size = new System.Drawing.Size(92, 268);
            this.browserView.TabIndex = 0;
            // Docked left at first; SetVerticalView moves it to the top and SetHorizontalView
            // moves it back.
            this.browserView.Dock = System.Windows.Forms.DockStyle.Left;
            this.browserView.BeforeSelect += new System.Windows.Forms.TreeViewCancelEventHandler(this.browserView_BeforeSelect);
            this.browserView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.browserView_AfterSelect);
            // Icons load in a fixed order: MemoIcon becomes image 0 and FolderIcon image 1.
            // AfterExpand and MemoRootPath set ImageIndex 0 for memo files and 1 for folders,
            // relying on this order.
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(KotoliForm));
            ImageList il = new ImageList();
            il.Images.Add((Icon)resources.GetObject("MemoIcon"));
            il.Images.Add((Icon)resources.GetObject("FolderIcon"));
            this.browserView.ImageList = il;

            // splitter
            // 
            this.splitter.Location = new System.Drawing.Point(0, 0);
            this.splitter.Name = "splitter";
            this.splitter.Size = new System.Drawing.Size(4, 268);
            // Four pixels wide, the same size SetHorizontalView restores when it docks the
            // splitter left again.
            this.splitter.Dock = System.Windows.Forms.DockStyle.Left;


            // cmCut
            // 
            this.cmCut.Text = "Cu&t";
            // 
            // cmCopy
            // 
            this.cmCopy.Text = "&Copy";
            // 
            // cmPaste
            // 
            this.cmPaste.Text = "&Paste";
            // 
            // cmSelectall
            // 
            this.cmSelectall.Text = "Select &All";
            // 
            // cmSep1
            // 
            this.cmSep1.Text = "-";
            // 
            // cmInsertdate
            // 
            this.cmInsertdate.Text = "Insert &Date";
            // 
            // cmMenu
            // 
            this.cmMenu.MenuItems.Add(this.cmCut);
            // The editor's right-click menu; its Click handlers are the Edit menu handlers,
            // attached in the constructor.
            this.cmMenu.MenuItems.Add(this.cmCopy);
            this.cmMenu.MenuItems.Add(this.cmPaste);
            this.cmMenu.MenuItems.Add(this.cmSelectall);
            this.cmMenu.MenuItems.Add(this.cmSep1);
            this.cmMenu.MenuItems.Add(this.cmInsertdate);
            
            // azukiControl
            // 
            this.azukiControl.ContextMenu = this.cmMenu;
            this.azukiControl.Location = new System.Drawing.Point(0, 0);
            this.azukiControl.Name = "azukiControl";
            this.azukiControl.ShowsLineNumber = false;
            this.azukiControl.Size = new System.Drawing.Size(145, 268);
            this.azukiControl.TabIndex = 4;
            // Fill makes the editor take whatever width or height the tree and splitter leave.
            this.azukiControl.Dock = System.Windows.Forms.DockStyle.Fill;

            // miSave
            // 
            this.miSave.Text = "&Save";
            // Disabled at start because no edit has happened yet; DirtyStateChanged enables it.
            this.miSave.Enabled = false;
            // 
            // miMenu
            // 
            this.miMenu.MenuItems.Add(this.miFile);
            this.miMenu.MenuItems.Add(this.miEdit);
            this.miMenu.MenuItems.Add(this.miTool);
            this.miMenu.MenuItems.Add(this.miView);
            this.miMenu.MenuItems.Add(this.miHelp);
            // Menu holds every submenu, so this one item opens the whole command set.
            this.miMenu.Text = "&Menu";
            // 
            // miFile
            // 
            this.miFile.MenuItems.Add(this.miFileNew);
            this.miFile.MenuItems.Add(this.miFileNewFolder);
            this.miFile.MenuItems.Add(this.miFileSave);
            this.miFile.MenuItems.Add(this.miFileSplit);
            this.miFile.MenuItems.Add(this.miFileExit);
            this.miFile.Text = "&File";
            // 
            // miEdit
            // 
            this.miEdit.MenuItems.Add(this.miEditUndo);
            this.miEdit.MenuItems.Add(this.miEditRedo);
            this.miEdit.MenuItems.Add(this.miEditSep1);
            this.miEdit.MenuItems.Add(this.miEditCut);
            this.miEdit.MenuItems.Add(this.miEditCopy);
            this.miEdit.MenuItems.Add(this.miEditPaste);
            this.miEdit.MenuItems.Add(this.miEditSelectall);
            this.miEdit.MenuItems.Add(this.miEditSep2);
            this.miEdit.MenuItems.Add(this.miEditFind);
            this.miEdit.MenuItems.Add(this.miEditSep3);
            this.miEdit.MenuItems.Add(this.miEditInsertdate);
            // Undo, Redo, Select All and Insert Date in this menu are switched on or off by
            // miEdit_Popup each time it opens.
            this.miEdit.Text = "&Edit";
            // 
            // miTool
            // 
            this.miTool.MenuItems.Add(this.miToolOption);
            this.miTool.Text = "&Tool";
            // 
            // miHelp
            // 
            this.miHelp.MenuItems.Add(this.miHelpAbout);
            this.miHelp.Text = "&Help";
            // 
            // miFileNew
            // 
            this.miFileNew.Text = "&New";
            // 
            // miFileNewFolder
            // 
            this.miFileNewFolder.Text = "New &Folder...";
            // 
            // miFileSave
            // 
            this.miFileSave.Text = "&Save...";
            // 
            // miFileSplit
            // 
            this.miFileSplit.Text = "-";
            // 
            // miFileExit
            // 
            this.miFileExit.Text = "E&xit";
            // 
            // miEditCut
            // 
            this.miEditCut.Text = "Cu&t";
            // 
            // miEditCopy
            // 
            this.miEditCopy.Text = "&Copy";
            // 
            // miEditPaste
            // 
            this.miEditPaste.Text = "&Paste";
            // 
            // miEditSelectall
            // 
            this.miEditSelectall.Text = "Select &All";
            // 
            // miEditSep1
            // 
            this.miEditSep1.Text = "-";
            // 
            // miEditUndo
            // 
            this.miEditUndo.Text = "&Undo";
            // 
            // miEditRedo
            // 
            this.miEditRedo.Text = "&Redo";
            // 
            // miEditSep2
            // 
            this.miEditSep2.Text = "-";
            // 
            // miEditFind
            // 
            this.miEditFind.Text = "&Find";
            // 
            // miEditSep3
            // 
            this.miEditSep3.Text = "-";
            // 
            // miEditInsertdate
            // 
            this.miEditInsertdate.Text = "Insert &Date";
            // 
            // miToolOption
            // 
            this.miToolOption.Text = "&Option...";
            // 
            // miView
            // 
            this.miView.Text = "&View";
            // Auto layout, word wrap, tree visibility and tree placement; each item's handler is
            // attached in the constructor.
            this.miView.MenuItems.Add(this.miViewAutoLayout);
            this.miView.MenuItems.Add(this.miWordWrap);
            this.miView.MenuItems.Add(this.miToggleScreen);
            this.miView.MenuItems.Add(this.miToggleLayout);
            // 
            // miViewAutoLayout
            // 
            this.miViewAutoLayout.Text = "&AutoLayout";
            // 
            // miWordWrap
            // 
            this.miWordWrap.Text = "&WordWrap";
            // 
            // miToggleScreen
            // 
            this.miToggleScreen.Text = "Toggle &Screen Mode";
            // 
            // miToggleLayout
            // 
            this.miToggleLayout.Text = "Toggle &Layout";
            // 
            // miHelpAbout
            // 
            this.miHelpAbout.Text = "&About...";
            // 
            // bvCut
            // 
            this.bvCut.Text = "Cu&t";
            // 
            // bvCopy
            // 
            this.bvCopy.Text = "&Copy";
            // 
            // bvPaste
            // 
            this.bvPaste.Text = "&Paste";
            // 
            // bvSep1
            // 
            this.bvSep1.Text = "-";
            // 
            // bvCreateNode
            // 
            this.bvCreateNode.Text = "Create &Folder...";
            // 
            // bvDeleteNode
            // 
            this.bvDeleteNode.Text = "&Delete Node";
            // 
            // bvRename
            // 
            this.bvRename.Text = "&Rename Node";
            // 
            // bvMenu
            // 
            this.bvMenu.MenuItems.Add(this.bvCut);
            // The tree's right-click menu; bvMenu_Popup sets whether Rename is enabled before it
            // shows.
            this.bvMenu.MenuItems.Add(this.bvCopy);
            this.bvMenu.MenuItems.Add(this.bvPaste);
            this.bvMenu.MenuItems.Add(this.bvSep1);
            this.bvMenu.MenuItems.Add(this.bvCreateNode);
            this.bvMenu.MenuItems.Add(this.bvDeleteNode);
            this.bvMenu.MenuItems.Add(this.bvRename);
            //
            // browserView
            //
            this.browserView.ContextMenu = bvMenu;

            // Search panel
            this.SearchPanel.Controls.Add(this.Next);
            this.SearchPanel.Controls.Add(this.Prev);
            this.SearchPanel.Controls.Add(this.FindBox);
            this.SearchPanel.Controls.Add(this.FindLabel);
            // Docked to the bottom of layoutPanel, so when shown it takes a 24-pixel strip under
            // the editor.
            this.SearchPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.SearchPanel.Location = new System.Drawing.Point(0, 244);
            this.SearchPanel.Name = "SearchPanel";
            this.SearchPanel.Size = new System.Drawing.Size(240, 24);
            // Hidden until ShowFindPanel. The find box's Escape binding hides it again.
            this.SearchPanel.Visible = false;

            // Find Next
            this.Next.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)));
            // The find controls are anchored left, top and bottom at fixed x positions in the
            // 240-wide panel: label at 0, box at 44, Next at 148, Prev at 194 ending at 237.
            this.Next.Location = new System.Drawing.Point(148, 3);
            this.Next.Name = "Next";
            this.Next.Size = new System.Drawing.Size(43, 18);
            this.Next.TabIndex = 2;
            this.Next.Text = "Next";

            // Find Prev
            this.Prev.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)));
            this.Prev.Location = new System.Drawing.Point(194, 3);
            this.Prev.Name = "Prev";
            this.Prev.Size = new System.Drawing.Size(43, 18);
            this.Prev.TabIndex = 3;
            this.Prev.Text = "Prev";

            // FindBox
            this.FindBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)));
            this.FindBox.Location = new System.Drawing.Point(44, 3);
            this.FindBox.Name = "FindBox";
            this.FindBox.ShowsLineNumber = false;
            this.FindBox.ShowsHScrollBar = false;
            // With Return not accepted as text, the Return key binding set in the constructor runs
            // the next search instead of adding a line.
            this.FindBox.AcceptsReturn = false;
            this.FindBox.AcceptsTab = false;
            this.FindBox.HighlightsCurrentLine = false;
            this.FindBox.Size = new System.Drawing.Size(96, 18);
            this.FindBox.TabIndex = 1;

            // FindLabel
            this.FindLabel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)));
            this.FindLabel.Location = new System.Drawing.Point(0, 3);
            this.FindLabel.Name = "FindLabel";
            this.FindLabel.Size = new System.Drawing.Size(42, 18);
            this.FindLabel.Text = "Find:";


            // layoutPanel
            // 
            this.layoutPanel.Controls.Add(this.SearchPanel);
            this.layoutPanel.Controls.Add(this.azukiControl);
            this.layoutPanel.Controls.Add(this.splitter);
            // The order of these Add calls sets docking order. The tree, added last, is docked
            // first at the edge, the splitter next to it, and the editor fills the rest.
            this.layoutPanel.Controls.Add(this.browserView);


            // KotoliForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            // Scales from a 96-dpi design, so the 240 by 268 client size and the control sizes
            // above grow on higher-dpi screens.
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.Load += new System.EventHandler(this.KotoliForm_Load);
            this.Controls.Add(this.layoutPanel);
            // The form sees key events before the focused control does.
            this.KeyPreview = true;
            this.Menu = this.mainMenu;
            this.Name = "KotoliForm";
            this.Text = "Kotoli";
            this.SearchPanel.ResumeLayout(false);
            this.ResumeLayout(false);

            // The window icon comes from the same resource set as the tree images.
            this.Icon =((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
        }

        /// <summary>
        /// The order matters. Controls must exist before Localize writes their texts and before the
        /// handlers and key bindings below are attached. The layout panel is sized last for the
        /// keyboard's current state.
        /// </summary>
        public KotoliForm(KotoliLogic logic)
        {
            InitializeComponents();

            _logic = logic;
            _ini = new Ini();

            // Runs after InitializeComponents because it overwrites the Text set there.
            Localize();

            this.azukiControl.AutoIndentHook = AutoIndentHooks.GenericHook;
            this.azukiControl.Highlighter = new MemoHighlighter();
            // Text of the Heading1 class is drawn green on the colour scheme's own background
            // colour.
            this.azukiControl.ColorScheme.SetColor(CharClass.Heading1, Color.Green, this.azukiControl.ColorScheme.BackColor);
            
            // Set event handers
            this.miFileNew.Click += new System.EventHandler(this.miFileNew_Click);
            this.miFileNewFolder.Click += new System.EventHandler(this.miFileNewFolder_Click);
            this.miFileSave.Click += new System.EventHandler(this.miFileSave_Click);
            this.miFileExit.Click += new System.EventHandler(this.miFileExit_Click);
            // Popup, not Click, so the Edit items are enabled or disabled each time the submenu
            // opens.
            this.miEdit.Popup += new System.EventHandler(this.miEdit_Popup);
            this.miEditCut.Click += new System.EventHandler(this.miEditCut_Click);
            this.miEditCopy.Click += new System.EventHandler(this.miEditCopy_Click);
            this.miEditPaste.Click += new System.EventHandler(this.miEditPaste_Click);
            this.miEditRedo.Click += new System.EventHandler(this.miEditRedo_Click);
            this.miEditUndo.Click += new System.EventHandler(this.miEditUndo_Click);
            this.miEditSelectall.Click += new System.EventHandler(this.miEditSelectall_Click);
            this.miEditFind.Click += new System.EventHandler(this.miEditFind_Click);
            this.miEditInsertdate.Click += new System.EventHandler(this.miEditInsertdate_Click);
            this.miViewAutoLayout.Click += new System.EventHandler(this.miViewAutoLayout_Click);
            this.miWordWrap.Click += new System.EventHandler(this.miWordWrap_Click);
            this.miToggleScreen.Click += new System.EventHandler(this.miToggleView_Click);
            this.miToggleLayout.Click += new System.EventHandler(this.miToggleLayout_Click);
            this.miToolOption.Click += new System.EventHandler(this.miToolOption_Click);
            this.miHelpAbout.Click += new System.EventHandler(this.miHelpAbout_Click);
            // The top-level Save item and File > Save share one handler.
            this.miSave.Click += new System.EventHandler(this.miFileSave_Click);

            this.browserView.KeyDown += new System.Windows.Forms.KeyEventHandler(this.browserView_KeyDown);
            // Tree focus starts the deferred save prompt when the memo has unsaved changes.
            this.browserView.GotFocus += new EventHandler(this.browserView_GotFocus);
            this.bvDeleteNode.Click +=new EventHandler(this.bvDeleteNode_Click);
            // Create Folder in the tree menu shares the File > New Folder handler.
            this.bvCreateNode.Click +=new EventHandler(this.miFileNewFolder_Click);
            this.browserView.AfterExpand += new TreeViewEventHandler(this.browserView_AfterExpand);
            
            this.bvMenu.Popup += new EventHandler(this.bvMenu_Popup);
            this.bvRename.Click += new EventHandler( this.bvRename_Click);

            // Keeps the top-level Save item enabled exactly while the document is dirty.
            this.azukiControl.Document.DirtyStateChanged += new EventHandler(this.Document_DirtyStateChanged);
            
            // A keyboard change re-fits layoutPanel to the screen area the keyboard leaves free.
            this.inputPanel.EnabledChanged += new EventHandler(this.inputPanel_EnabledChanged);

            //key binding
            this.azukiControl.KeyDown += new KeyEventHandler(this.azukiControl_KeyDown);
            // Each binding runs its lambda for that key combination in the editor: Ctrl+1 inserts
            // the date, Ctrl+S saves and Ctrl+F opens the find bar.
            this.azukiControl.SetKeyBind(Keys.Control | Keys.D1, (ui) => { _logic.InsertDate(); });
            this.azukiControl.SetKeyBind(Keys.Control | Keys.S, (ui) => { SaveDocument(); });
            this.azukiControl.SetKeyBind(Keys.Control | Keys.F, (ui) => { ShowFindPanel();});
            // Ctrl+M shows and focuses the tree. It sets only the tree visible; the splitter keeps
            // its current state.
            this.azukiControl.SetKeyBind(Keys.Control | Keys.M, (ui) =>
            {
                this.browserView.Visible = true;
                this.browserView.Focus();
            });
            // Ctrl+L toggles line numbers, then resets ViewWidth from the editor's client width.
            this.azukiControl.SetKeyBind(Keys.Control | Keys.L, (ui) => {
                azukiControl.ShowsLineNumber = !azukiControl.ShowsLineNumber;
                UpdateViewWidth();
            });
            // Ctrl+T shows or hides tree and splitter together; Ctrl+H toggles the horizontal
            // ruler.
            this.azukiControl.SetKeyBind(Keys.Control | Keys.T, (ui) => {ToggleViewMode();});
            this.azukiControl.SetKeyBind(Keys.Control | Keys.H, (ui) => { this.azukiControl.ShowsHRuler = !this.azukiControl.ShowsHRuler;});

            // Search panel and buttons.
            this.Next.Click += new System.EventHandler(Next_Click);
            this.Prev.Click += new System.EventHandler(Prev_Click);
            // Return and F3 find the next match and Shift+Return the previous one. The handlers
            // ignore sender and args, so null is passed.
            this.FindBox.SetKeyBind(Keys.Return, (ui) => { Next_Click(null, null); });
            this.FindBox.SetKeyBind(Keys.F3, (ui) => { Next_Click(null, null); });
            this.FindBox.SetKeyBind(Keys.Return | Keys.Shift, (ui) => { Prev_Click(null, null); });
            // Escape in the find box hands focus back to the editor and hides the find bar.
            this.FindBox.SetKeyBind(Keys.Escape, (ui) => { 
                this.azukiControl.Focus();
                this.SearchPanel.Visible = false;
            });

            this.cmCopy.Click += new EventHandler(this.miEditCopy_Click);
            this.cmCut.Click += new EventHandler(this.miEditCut_Click);
            this.cmPaste.Click += new EventHandler(this.miEditPaste_Click);
            this.cmSelectall.Click += new EventHandler(this.miEditSelectall_Click);
            this.cmInsertdate.Click += new EventHandler(this.miEditInsertdate_Click);
            this.bvCut.Click += new EventHandler(this.bvCut_Click);
            this.bvCopy.Click += new EventHandler(this.bvCopy_Click);
            this.bvPaste.Click += new EventHandler(this.bvPaste_Click);
            // Every editor resize resets ViewWidth, so wrapped lines follow the new width.
            this.azukiControl.Resize += new EventHandler(this.UpdateViewWidth);
            // Every form resize gives AutoLayout a chance to re-dock the tree by window shape.
            this.Resize += new EventHandler(this.AutoLayout);

            this.Closing += new System.ComponentModel.CancelEventHandler(this.KotoliForm_Closing);
            this.Closed += new EventHandler(this.KotoliForm_Closed);
            // Form focus reuses the keyboard handler, so the layout panel is re-fitted whenever
            // the window is reactivated.
            this.GotFocus += new EventHandler(this.inputPanel_EnabledChanged);
            
            // Sizes the layout panel once for the keyboard state at creation time.
            SetLayoutPanelSize();
        }

        /// <summary>
        /// Loads the resource file named "Kotoli" and offers one key per control or message.
        /// Control keys are the field name plus ".Text". Message keys are the bare field name, and
        /// those strings are passed by ref so they can be replaced in place.
        /// </summary>
        private void Localize()
        {
            Localizer lc = new Localizer();
            lc.LoadResourceFile("Kotoli");
            lc.TryGetString("miSave.Text", miSave);
            lc.TryGetString("miMenu.Text", miMenu);
            lc.TryGetString("miFile.Text", miFile);
            lc.TryGetString("miFileNew.Text", miFileNew);
            lc.TryGetString("miFileNewFolder.Text", miFileNewFolder);
            lc.TryGetString("miFileSave.Text", miFileSave);
            lc.TryGetString("miFileExit.Text", miFileExit);
            lc.TryGetString("miEdit.Text", miEdit);
            lc.TryGetString("miEditUndo.Text", miEditUndo);
            lc.TryGetString("miEditRedo.Text", miEditRedo);
            lc.TryGetString("miEditCut.Text", miEditCut);
            lc.TryGetString("miEditCopy.Text", miEditCopy);
            lc.TryGetString("miEditPaste.Text", miEditPaste);
            lc.TryGetString("miEditSelectall.Text", miEditSelectall);
            lc.TryGetString("miEditFind.Text", miEditFind);
            lc.TryGetString("miEditInsertdate.Text", miEditInsertdate);
            lc.TryGetString("miTool.Text", miTool);
            lc.TryGetString("miToolOption.Text", miToolOption);
            lc.TryGetString("miView.Text", miView);
            lc.TryGetString("miViewAutoLayout.Text", miViewAutoLayout);
            lc.TryGetString("miWordWrap.Text", miWordWrap);
            lc.TryGetString("miToggleScreen.Text", miToggleScreen);
            lc.TryGetString("miToggleLayout.Text", miToggleLayout);
            lc.TryGetString("miHelp.Text", miHelp);
            lc.TryGetString("miHelpAbout.Text", miHelpAbout);
            lc.TryGetString("cmCut.Text", cmCut);
            lc.TryGetString("cmCopy.Text", cmCopy);
            lc.TryGetString("cmPaste.Text", cmPaste);
            lc.TryGetString("cmSelectall.Text", cmSelectall);
            lc.TryGetString("cmInsertdate.Text", cmInsertdate);
            lc.TryGetString("bvCut.Text", bvCut);
            lc.TryGetString("bvCopy.Text", bvCopy);
            lc.TryGetString("bvPaste.Text", bvPaste);
            lc.TryGetString("bvRename.Text", bvRename);
            lc.TryGetString("bvCreateNode.Text", bvCreateNode);
            lc.TryGetString("bvDeleteNode.Text", bvDeleteNode);
            lc.TryGetString("FindLabel.Text", FindLabel);
            lc.TryGetString("Prev.Text", Prev);
            lc.TryGetString("Next.Text", Next);
            lc.TryGetString("InvalidSelectionMessage", ref InvalidSelectionMessage);
            lc.TryGetString("InvalidDirectoryNameMessage", ref InvalidDirectoryNameMessage);
            lc.TryGetString("SaveDialogMessage", ref SaveDialogMessage);
            lc.TryGetString("ConfirmDeleteMessage", ref ConfirmDeleteMessage);
            lc.TryGetString("MemoFolderCannotDeleteMessage", ref MemoFolderCannotDeleteMessage);
            lc.TryGetString("NotImplementMessage", ref NotImplementMessage);
            lc.TryGetString("MemoRootNotFoundMessage", ref MemoRootNotFoundMessage);
        }

        //--------------------
        // View
        //--------------------
        private void miToggleLayout_Click(Object sender, EventArgs e)
        {
            ToggleLayout();
        }

        private void miToggleView_Click(Object sender, EventArgs e)
        {
            ToggleViewMode();
        }

        /// <summary>
        /// Shows or hides the tree and splitter as a pair, then resets the editor's ViewWidth. For
        /// example, with a 240-wide window, a 92-wide tree and the 4-pixel splitter, the editor
        /// grows from 144 to 240 pixels when both are hidden.
        /// </summary>
        private void ToggleViewMode()
        {
            this.SuspendLayout();

            if (browserView.Visible)
            {
                browserView.Visible = false;
                splitter.Visible = false;
            }
            else
            {
                browserView.Visible = true;
                splitter.Visible = true;
            }
            this.ResumeLayout();

            UpdateViewWidth();
        }

        private void miQuitFullScreen_Click(Object sender, EventArgs e)
        {
            QuitFullScreenMode();
        }

        /// <summary>
        /// Shows both the tree and splitter, then moves focus to the tree. The focus change can
        /// raise the tree's save prompt.
        /// </summary>
        private void QuitFullScreenMode()
        {
            this.SuspendLayout();
            splitter.Visible = true;
            browserView.Visible = true;
            this.ResumeLayout();

            browserView.Focus();
        }

        private void miWordWrap_Click(object sender, EventArgs e)
        {
            // The flipped check is stored in config before ToggleWordWrap runs, because that
            // method reads the config value, not the menu item.
            miWordWrap.Checked = !miWordWrap.Checked;
            _logic._config.WordWrap = miWordWrap.Checked;
            ToggleWordWrap();
        }

        /// <summary>
        /// Applies the configured wrap mode rather than flipping it. When the editor already has
        /// the wanted view type it returns early. Load calls it after LoadConfig so a saved setting
        /// takes effect at start.
        /// </summary>
        private void ToggleWordWrap()
        {
            if (_logic._config.WordWrap)
            {
                if (this.azukiControl.ViewType == ViewType.WordWrap)
                    return;
                this.azukiControl.ViewType = ViewType.WordWrap;
                UpdateViewWidth();
            }
            else
            {
                if (this.azukiControl.ViewType == ViewType.Generic)
                    return;

                this.azukiControl.ViewType = ViewType.Generic;
                UpdateViewWidth();
            }
        }

        private void miViewAutoLayout_Click(object sender, EventArgs e)
        {
            ToggleAutoLayout();
        }

        /// <summary>
        /// Flips the setting and syncs the check mark. The layout itself is only re-docked on the
        /// next form Resize, through AutoLayout.
        /// </summary>
        private void ToggleAutoLayout()
        {
            if (_logic._config.AutoLayout)
                _logic._config.AutoLayout = false;
            else
                _logic._config.AutoLayout = true;

            miViewAutoLayout.Checked = _logic._config.AutoLayout;
        }


        //--------------------
        // Edit
        //--------------------
        private void ShowFindPanel()
        {
            this.SuspendLayout();
            this.azukiControl.Height -= this.SearchPanel.Height;
            this.SearchPanel.Visible = true;

            string selectedText = GetSelectedText();
            // With no selection the find box keeps the previous search text, which SelectAll then
            // highlights for retyping.
            if(selectedText.Length > 0)
                this.FindBox.Text = selectedText;
            
            this.FindBox.Focus();
            this.FindBox.SelectAll();
            this.ResumeLayout();

            _lastFound = new SearchResult(this.azukiControl.Document.CaretIndex, this.azukiControl.Document.CaretIndex);
        }

        /// <summary>
        /// Reads through the Azuki property, the same editor as azukiControl unless that property
        /// has been reassigned. The selection's begin and end go straight to GetTextInRange.
        /// </summary>
        private string GetSelectedText()
        {
            int begin;
            int end;
            Azuki.Document.GetSelection(out begin, out end);

            string selection = Azuki.Document.GetTextInRange(begin, end);
            return selection;
        }

        private void miEditFind_Click(object sender, EventArgs e)
        {
            ShowFindPanel();
        }

        private void Prev_Click(object sender, EventArgs e)
        {
            // Searching up to the current match's Begin leaves that match out, so repeated Prev
            // steps backward through the text.
            FindPrev(_lastFound.Begin);
        }

        private void Next_Click(object sender, EventArgs e)
        {
            // Searching from the current match's End leaves that match out, so repeated Next steps
            // forward.
            FindNext(_lastFound.End);
        }

        /// <summary>
        /// Searches from lastIndex to the end of the text with no wrap-around. For "abcabc" and
        /// "abc" from 0, the first Next selects 0 to 3 and the second selects 3 to 6. A third finds
        /// nothing and leaves `_lastFound` and the selection at 3 to 6.
        /// </summary>
        private void FindNext(int lastIndex)
        {
            SearchResult found = this.azukiControl.Document.FindNext(this.FindBox.Text, lastIndex, this.Azuki.Document.Text.Length, false);
            if (found != null)
            {
                _lastFound = found;
                this.azukiControl.SetSelection(_lastFound.Begin, _lastFound.End);
                this.azukiControl.Refresh();
            }

            // Scrolls to the caret even without a match, so the view returns to the last
            // selection.
            this.azukiControl.ScrollToCaret();
        }

        /// <summary>
        /// Searches only the part before lastIndex. After a match at 3 to 6 in "abcabc", Prev
        /// searches from 0 to 3 and selects 0 to 3; a further Prev finds nothing and keeps that
        /// selection.
        /// </summary>
        private void FindPrev(int lastIndex)
        {
            SearchResult found = this.azukiControl.Document.FindPrev(this.FindBox.Text, 0, lastIndex, false);
            if (found != null)
            {
                _lastFound = found;
                this.azukiControl.SetSelection(_lastFound.Begin, _lastFound.End);
                this.azukiControl.Refresh();
            }

            this.azukiControl.ScrollToCaret();
        }
        //--------------------
        // etc..
        //--------------------

        private void inputPanel_EnabledChanged(object sender, EventArgs e)
        {
            SetLayoutPanelSize();
        }

        /// <summary>
        /// While the keyboard is up, the panel is docked top with the height of VisibleDesktop, the
        /// screen area the keyboard leaves free, so the bottom find bar stays above the keyboard.
        /// Otherwise it fills the form again.
        /// </summary>
        private void SetLayoutPanelSize()
        {
            if (this.inputPanel.Enabled)
            {
                Rectangle desktop = inputPanel.VisibleDesktop;
                this.SuspendLayout();
                this.layoutPanel.Dock = DockStyle.Top;
                this.layoutPanel.Height = desktop.Height;
                this.ResumeLayout();
            }
            else
            {
                if (this.layoutPanel.Dock !=  DockStyle.Fill)
                    this.layoutPanel.Dock = DockStyle.Fill;
            }
        }

        /// <summary>
        /// The paste target folder is the selected node, or its parent when the selection is a
        /// file. The destination is that folder plus the source's own name: source \Memo\a\n.txt
        /// with \Memo\b\x.txt selected gives \Memo\b\n.txt. Exceptions are shown in a message box,
        /// and the clipboard state then stays set.
        /// </summary>
        private void bvPaste_Click(object sender, EventArgs e)
        {
            if (_selectedNode != null)
            {
                TreeNode newNode = browserView.SelectedNode;

                bool fileExists = File.Exists(newNode.Tag.ToString());
                if (fileExists) { newNode = browserView.SelectedNode.Parent; }

                string source = _selectedNode.Tag.ToString();
                string newDirPath = Path.Combine(newNode.Tag.ToString(), Path.GetFileName(_selectedNode.Tag.ToString()));

                try
                {
                    if (_isCopy == true)
                    {
                        if (File.Exists(_selectedNode.Tag.ToString()))
                        {
                            // File.Copy without an overwrite flag throws when the destination
                            // exists; the catch below shows that message.
                            File.Copy(source, newDirPath);
                        }
                        else
                        {
                            // a folder can not be copied into itself or its sub-folders
                            if ((newNode.Tag.ToString() + Path.DirectorySeparatorChar).StartsWith(source + Path.DirectorySeparatorChar))
                            {
                                // Adding the separator to both paths keeps prefix checks exact:
                                // source \Memo\a with target \Memo\a\b is refused, while target
                                // \Memo\ab is allowed because "\Memo\ab\" does not start with
                                // "\Memo\a\".
                                AlertWarning(InvalidSelectionMessage);
                                return;
                            }
                            // An existing destination folder is left alone; nothing is copied and
                            // no message appears.
                            if (!Directory.Exists(newDirPath))
                            {
                                Directory.CreateDirectory(newDirPath);
                                //Now Create all of the directories
                                DirectoryInfo sourceInfo = new DirectoryInfo(source);
                                DirectoryInfo targetInfo = new DirectoryInfo(newDirPath);

                                CopyAll(sourceInfo, targetInfo);
                            }   
                        }
                    }
                    else if( _isCopy == false)
                    {
                        if (File.Exists(_selectedNode.Tag.ToString()))
                        {
                            File.Move(source, newDirPath);
                        }
                        else
                        {
                            // After moving the folder on disk, the logic object is told the old
                            // and new paths through MoveMemoWithFolder.
                            Directory.Move(source, newDirPath);
                            _logic.MoveMemoWithFolder(source, newDirPath);
                        }
                    }
                    // Selection moves to the source's parent, then to the new path.
                    // SelectNodeByPath rescans from the root when the new path has no loaded node
                    // yet, so the pasted entry shows up.
                    SelectedNodePath = _selectedNode.Parent.Tag.ToString();
                    SelectedNodePath = newDirPath;
                    // Cleared only after a successful paste, so a failed paste can be retried with
                    // the same source.
                    _isCopy = null;
                    _selectedNode = null;

                }
                catch (Exception err)
                {
                    MessageBox.Show(err.Message);
                }
            }
        }

        /// <summary>
        /// Copies the whole tree recursively. Files are copied with overwrite on, and each
        /// subfolder is created under the target and then filled by a recursive call.
        /// </summary>
        private void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            if (!Directory.Exists(target.FullName))
            {
                Directory.CreateDirectory(target.FullName);
            }

            foreach (FileInfo file in source.GetFiles())
            {
                file.CopyTo(Path.Combine(target.ToString(), file.Name), true);
            }

            foreach (DirectoryInfo diSourceDir in source.GetDirectories())
            {
                DirectoryInfo nextTargetDir = target.CreateSubdirectory(diSourceDir.Name);
                CopyAll(diSourceDir, nextTargetDir);
            }
        }

        /// <summary>
        /// Grays the newly cut node and gives the previously cut node the default colour of a fresh
        /// TreeNode. Move mode is then set for the next paste.
        /// </summary>
        private void bvCut_Click(object sender, EventArgs e)
        {
            browserView.SelectedNode.ForeColor = Color.Gray;
            if (_selectedNode != null)
                _selectedNode.ForeColor = new TreeNode().ForeColor;
            _selectedNode = browserView.SelectedNode;
            _isCopy = false;
        }

        /// <summary>
        /// Records the source for copy mode without changing any node's colour.
        /// </summary>
        private void bvCopy_Click(object sender, EventArgs e)
        {
            _selectedNode = browserView.SelectedNode;
            _isCopy = true;
        }

        /// <summary>
        /// While the tree has focus, Undo, Redo, Select All and Insert Date are disabled; they are
        /// enabled again when the editor has focus. The other Edit items are not changed here.
        /// </summary>
        private void miEdit_Popup(object sender, EventArgs e)
        {
            if (this.browserView.Focused)
            {
                miEditUndo.Enabled = false;
                miEditRedo.Enabled = false;
                miEditSelectall.Enabled = false;
                miEditInsertdate.Enabled = false;
            }
            else
            {
                miEditUndo.Enabled = true;
                miEditRedo.Enabled = true;
                miEditSelectall.Enabled = true;
                miEditInsertdate.Enabled = true;
            }
        }

        /// <summary>
        /// Rename is disabled on the root folder (an exact string match with the configured memo
        /// path) and on files, and enabled on other folders. A path that exists as neither keeps
        /// the previous state.
        /// </summary>
        private void bvMenu_Popup(object sender, EventArgs e)
        {
            string filePath = this.browserView.SelectedNode.Tag.ToString();

            if (filePath == _logic._config.memoFolderPath)
            {
                this.bvRename.Enabled = false;
                return;
            }

            if (Directory.Exists(filePath))
                this.bvRename.Enabled = true;

            if (File.Exists(filePath))
                this.bvRename.Enabled = false;
        }

        /// <summary>
        /// Rename is handled by the logic object's RenameFolder, on whatever it takes as the
        /// current node.
        /// </summary>
        private void bvRename_Click(object sender, EventArgs e)
        {
            _logic.RenameFolder();
        }

        internal void Document_DirtyStateChanged(object sender, EventArgs e)
        {
            // Keeps the top-level Save item's enabled state equal to the document's dirty flag.
            this.miSave.Enabled = this.azukiControl.Document.IsDirty;
        }

        /// <summary>
        /// ViewWidth is taken from the editor's client width, so a 144-pixel-wide editor wraps at
        /// 144 pixels. Word wrap hides the horizontal scroll bar and the generic view shows it.
        /// </summary>
        public void UpdateViewWidth()
        {
            this.azukiControl.ViewWidth = this.azukiControl.ClientSize.Width;
            if (this.azukiControl.ViewType == ViewType.WordWrap)
            {
                this.azukiControl.ShowsHScrollBar = false;
            }
            
            if (this.azukiControl.ViewType == ViewType.Generic)
            {
                this.azukiControl.ShowsHScrollBar = true;
            }
        }

        /// <summary>
        /// EventHandler-shaped overload so the editor's Resize event can call UpdateViewWidth.
        /// </summary>
        public void UpdateViewWidth(object sender, EventArgs e)
        {
            UpdateViewWidth();
        }

        private void KotoliForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Passes the CancelEventArgs on, so choosing Cancel in the prompt stops the window
            // from closing.
            if (this.azukiControl.Document.IsDirty)
            {
                AskUserAndSaveMemo(e);
            }
        }

        private void KotoliForm_Closed(object sender, EventArgs e)
        {
            // Config is saved after the window has closed, once any save prompt has been answered.
            _logic.SaveConfig();
        }

        private void KotoliForm_Load(object sender, EventArgs e)
        {
            // Config must be loaded before ToggleWordWrap, which applies the loaded word wrap
            // setting.
            _logic.LoadConfig();
            ToggleWordWrap();
        }

        private void azukiControl_KeyDown(Object sender, KeyEventArgs e)
        {
            // Escape in the editor brings back the tree and splitter and focuses the tree; with
            // unsaved changes, that focus starts the save prompt.
            if (e.KeyCode == Keys.Escape)
            {
                this.SuspendLayout();
                splitter.Visible = true;
                browserView.Visible = true;
                this.ResumeLayout();
                
                browserView.Focus();
            }

        }

        /// <summary>
        /// Delete removes the selected node and F2 renames. Return expands a folder or, on a file,
        /// hides the tree and splitter and moves focus to the editor. Ctrl+X, Ctrl+C and Ctrl+V
        /// cut, copy and paste nodes.
        /// </summary>
        private void browserView_KeyDown(Object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete)
            {
                bvDeleteNode_Click(null, null);
            }

            if (e.KeyCode == Keys.F2)
            {
                this.bvRename_Click(sender, e);
            }

            if (e.KeyCode == Keys.Return)
            {
                bool isNode = Directory.Exists(browserView.SelectedNode.Tag.ToString());
                if (isNode)
                {
                    this.browserView.SelectedNode.Expand();
                }
                else
                {
                    this.SuspendLayout();
                    browserView.Visible = false;
                    splitter.Visible = false;
                    this.ResumeLayout();
                    this.azukiControl.Focus();
                }
            }

            // Comparing Modifiers for equality matches Control alone, so Ctrl+Shift+X does not
            // cut.
            if (e.Modifiers == Keys.Control)
            {
                if (e.KeyCode == Keys.X)
                    this.bvCut_Click(sender, e);

                if (e.KeyCode == Keys.C)
                    this.bvCopy_Click(sender, e);

                if (e.KeyCode == Keys.V)
                    this.bvPaste_Click(sender, e);
            }

        }

        private void miSave_Click(object sender, EventArgs e)
        {
            miFileSave_Click(sender, e);
        }

        private void miEditSelectall_Click(object sender, EventArgs e)
        {
            azukiControl.SelectAll();
        }

        private void miEditUndo_Click(object sender, EventArgs e)
        {
            azukiControl.Undo();
        }

        private void miEditRedo_Click(object sender, EventArgs e)
        {
            azukiControl.Redo();
        }

        private void miEditPaste_Click(object sender, EventArgs e)
        {
            azukiControl.Paste();
        }

        private void miEditCopy_Click(object sender, EventArgs e)
        {
            azukiControl.Copy();
        }

        private void miEditCut_Click(object sender, EventArgs e)
        {
            azukiControl.Cut();
        }

        private void miToolOption_Click(object sender, EventArgs e)
        {
            _logic.ShowConfigForm();
        }

        private void browserView_BeforeSelect(Object sender, TreeViewCancelEventArgs e)
        {
            // a modified memo stays until browserView_GotFocus has asked to save it
            e.Cancel = this.azukiControl.Document.IsDirty && e.Action != TreeViewAction.Unknown;
        }

        /// <summary>
        /// Folder nodes only expand; only a node whose path is not an existing folder is opened as
        /// a memo.
        /// </summary>
        private void browserView_AfterSelect(Object sender, TreeViewEventArgs e)
        {
            if (e.Node == null || e.Node.Tag == null) return;
            if (Directory.Exists((string)e.Node.Tag)) return;
           	string filePath = (string)e.Node.Tag;
            _logic.OpenMemo(filePath);
        }
        
        /// <summary>
        /// Rebuilds a folder's children from disk each time it expands. Subfolders come first and
        /// .txt files after, each group kept in CompareTo order by insertion: entries b/, a.txt,
        /// a/, c.txt give a, b, then a, c. Other files are not listed.
        /// </summary>
        private void browserView_AfterExpand(Object sender, TreeViewEventArgs e)
        {
            TreeNode parentNode = e.Node;
            try
            {
                parentNode.Nodes.Clear();

                string parentPath = (string)parentNode.Tag;
                
                // For a folder that has vanished, a blank child is put back so the node can still
                // be expanded later, and the node is collapsed.
                if (!Directory.Exists(parentPath))
                {
                    if (parentNode.Nodes.Count == 0)
                    {
                        parentNode.Nodes.Clear();
                        parentNode.Nodes.Add(new TreeNode());
                    }
                    parentNode.Collapse();
                    return;
                }
                int directoryCount = 0;
                List<TreeNode> children = new List<TreeNode>(16);

                foreach (string path in Directory.GetFileSystemEntries(parentPath))
                {
                    TreeNode node = null;
                    if (Directory.Exists(path))
                    {
                        node = new TreeNode();
                        node.Text = Path.GetFileName(path);
                        node.Tag = path;
                        node.ImageIndex = 1;
                        node.SelectedImageIndex = 1;
                        // The blank child gives the subfolder an expander without reading its
                        // contents; its own expand lists them.
                        node.Nodes.Add(new TreeNode());

                        // Folders fill `children[0..directoryCount)`. A new folder goes before the
                        // first folder whose name sorts after it, or at the end of the folder
                        // group.
                        for (int i = 0; i < directoryCount; i++)
                        {
                            if (0 < children[i].Text.CompareTo(node.Text))
                            {
                                children.Insert(i, node);
                                node = null;
                                break;
                            }
                        }

                        if (node != null)
                        {
                            children.Insert(directoryCount, node);
                        }

                        directoryCount += 1;
                    }
                    else if (Path.GetExtension(path) == ".txt")
                    {
                        node = new TreeNode();
                        node.Text = Path.GetFileNameWithoutExtension(path);
                        node.Tag = path;
                        node.ImageIndex = 0;
                        node.SelectedImageIndex = 0;

                        // Files are searched only from directoryCount on, so they always land
                        // after every folder. A file that sorts last is appended.
                        for (int i = directoryCount; i < children.Count; i++)
                        {
                            if (0 < children[i].Text.CompareTo(node.Text))
                            {
                                children.Insert(i, node);
                                node = null;
                                break;
                            }
                        }

                        if (node != null)
                            children.Add(node);
                    }
                }

                // The sorted list is added in one call after the scan.
                parentNode.Nodes.AddRange(children.ToArray());

            }
            catch (UnauthorizedAccessException err)
            {
                AlertError(err.Message);
            }
            catch (IOException err)
            {
                AlertError(err.Message);
            }
        }


        private void browserView_GotFocus(Object sender, EventArgs e)
        {
            // The prompt is not shown inside the focus event. A one-shot timer calls
            // AskUserAndSaveMemo with a null argument 100 ms later on a thread-pool thread, and
            // that method uses Invoke for changes to the controls.
            if (this.azukiControl.Document.IsDirty && _isAskingToUser == false)
            {
                _isAskingToUser = true;
                // A period of Timeout.Infinite makes the timer fire only once.
                _timer = new System.Threading.Timer(new TimerCallback(AskUserAndSaveMemo), null, 100, Timeout.Infinite);
            }
        }

        private void bvDeleteNode_Click(object sender, EventArgs e)
        {
            if (browserView.SelectedNode != null)
            {
                // The node's path goes to the logic object's DeleteNode.
                _logic.DeleteNode((string)browserView.SelectedNode.Tag);
            }
        }

        private void miEditInsertdate_Click(object sender, EventArgs e)
        {
            _logic.InsertDate();
        }

        private void miFileExit_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void miFileNew_Click(object sender, EventArgs e)
        {
            // A new memo needs a selected node; with one, the logic creates it and focus moves to
            // the editor.
            if (browserView.SelectedNode == null)
                return;
            else
                _logic.CreateMemo();
            this.azukiControl.Focus();
        }

        private void miFileNewFolder_Click(object sender, EventArgs e)
        {
            _logic.CreateNewFolder();
        }

        private void miFileSave_Click(object sender, EventArgs e)
        {
            SaveDocument();
        }

        private void miHelpAbout_Click(object sender, EventArgs e)
        {
            // Builds text like "Name Version 1.2.3 (4)" from the assembly's version fields, adds
            // the editor library's version on a second line, and shows both.
            System.Reflection.AssemblyName appName = Assembly.GetExecutingAssembly().GetName();
            System.Version appVersion = appName.Version;
            string app = appName.Name + " Version " + appVersion.Major + "." + appVersion.Minor + "." + appVersion.Build + " ("+ appVersion.Revision + ")";
            string lib = "_with Azuki Version " + this.azukiControl.Version.Major + "." + this.azukiControl.Version.Minor + "." + this.azukiControl.Version.Build;
            MessageBox.Show(app + "\n" + lib);
        }

        /// <summary>
        /// Ctrl+S, File &gt; Save and the Save item all go through this method to the logic
        /// object's SaveMemo.
        /// </summary>
        private void SaveDocument()
        {
            _logic.SaveMemo();
        }

        /// <summary>
        /// Turns auto layout off first so the next resize does not undo the manual choice, then
        /// swaps the tree between top and left.
        /// </summary>
        private void ToggleLayout()
        {
            this.SetAutoLayout(false);
            if (this.BrowserView.Dock == DockStyle.Top)
                SetHorizontalView();
            else if (this.BrowserView.Dock == DockStyle.Left)
                SetVerticalView();
        }

        /// <summary>
        /// Only when auto layout is on: a wider-than-tall window, for example 320 by 240, gets
        /// SetHorizontalView with the tree on the left; otherwise SetVerticalView puts it on top.
        /// </summary>
        private void AutoLayout(object sender, EventArgs e)
        {
            if (_logic._config.AutoLayout)
            {
                if (this.Height < this.Width)
                    SetHorizontalView();
                else
                    SetVerticalView();
            }
        }

        private void SetAutoLayout(bool isAutoLayout)
        {
            _logic._config.AutoLayout = isAutoLayout;
            miViewAutoLayout.Checked = isAutoLayout;
        }

        /// <summary>
        /// Puts the tree on top and uses its old width as its new height, so a 92-wide tree becomes
        /// 92 high. The early return stops a second call from swapping sizes again.
        /// </summary>
        private void SetVerticalView()
        {
            if (this.BrowserView.Dock == System.Windows.Forms.DockStyle.Top)
                return;

            int size = this.BrowserView.Width;

            this.SuspendLayout();
            this.BrowserView.Dock = DockStyle.Top;
            this.BrowserView.Height = size;
            this.Splitter.Dock = DockStyle.Top;
            this.Splitter.Height = 4;
            this.Azuki.Dock = DockStyle.Fill;

            this.ResumeLayout();
        }

        /// <summary>
        /// Puts the tree back on the left and uses its old height as its width. The splitter goes
        /// back to 4 pixels wide.
        /// </summary>
        private void SetHorizontalView()
        {
            if (this.BrowserView.Dock == DockStyle.Left)
                return;

            int size = this.BrowserView.Height;

            this.SuspendLayout();

            this.BrowserView.Dock = DockStyle.Left;
            this.BrowserView.Width = size;
            this.Splitter.Dock = DockStyle.Left;
            this.Splitter.Width = 4;
            this.Azuki.Dock = DockStyle.Fill;

            this.ResumeLayout();
        }

        /// <summary>
        /// The memo folder is the Tag of the first root node; the getter gives null while the tree
        /// is empty.
        /// </summary>
        public string MemoRootPath {
            get
            {
                if (0 < this.browserView.Nodes.Count)
                    return (string)this.browserView.Nodes[0].Tag;
                else
                    return null;
            }
            set
            {
                // The first set makes the root node with a blank child, so it can expand, and
                // selects it. A selection made from code is not blocked by BeforeSelect.
                if (this.browserView.Nodes.Count == 0)
                {
                    TreeNode node = new TreeNode();
                    node.Text = MemoRootNodeName;
                    node.Tag = value;
                    node.ImageIndex = 1;
                    node.SelectedImageIndex = 1;
                    node.Nodes.Add(new TreeNode());
                    this.browserView.Nodes.Add(node);
                    this.browserView.SelectedNode = node;
                }
                else
                {
                    // A changed path replaces the Tag and collapses the root, so the next expand
                    // lists the new folder from disk.
                    if ((string)this.browserView.Nodes[0].Tag != value)
                    {
                        this.browserView.Nodes[0].Tag = value;
                        this.browserView.Nodes[0].Collapse();
                    }
                }
            }
        }

        public string SelectedNodePath
        {
            get
            {
                if (this.browserView.SelectedNode != null)
                    return (string)this.browserView.SelectedNode.Tag;
                else
                    return null;
            }
            set
            {
                // Null is refused; any other path goes to SelectNodeByPath.
                if (value == null)
                    throw new ArgumentNullException();
                else
                    SelectNodeByPath(value);
            }
        }

        /// <summary>
        /// A path equal to the root, or not starting with it, selects the root node. Other paths
        /// are first looked for among loaded nodes, then again after relisting folders from disk.
        /// </summary>
        private void SelectNodeByPath(string filePath)
        {
            if (!filePath.StartsWith(this.MemoRootPath) || filePath == this.MemoRootPath)
            {
                this.browserView.SelectedNode = this.browserView.Nodes[0];//select Root Node
                return;
            }

            if (!SelectNodeByPath_FindChild(filePath, false))
                SelectNodeByPath_FindChild(filePath, true);
        }

        /// <summary>
        /// Walks down one level at a time. At each level it takes the child whose path equals the
        /// target or is an ancestor of it, that path plus a separator being a prefix. With root
        /// \Memo and target \Memo\a\n.txt it enters \Memo\a, then selects \Memo\a\n.txt. Blank
        /// placeholder children have no Tag and are skipped.
        /// </summary>
        private bool SelectNodeByPath_FindChild(string filePath, bool rescan)
        {
            if (this.browserView.Nodes.Count > 0)
            {
                TreeNode parentNode = this.browserView.Nodes[0];
                
                // A rescan starts by selecting the root and relisting it from disk.
                if (rescan) { this.browserView.SelectedNode = parentNode; parentNode.Expand(); browserView_AfterExpand(this, new TreeViewEventArgs(parentNode, TreeViewAction.Expand)); }

                for (int i = 0; i < parentNode.Nodes.Count; i++)
                {
                    TreeNode node = parentNode.Nodes[i];

                    if (node.Tag != null)
                    {
                        string nodePath = (string)node.Tag;

                        if (filePath == nodePath || filePath.StartsWith(nodePath + Path.DirectorySeparatorChar))
                        {
                            //nodePath == filePath then select it
                            if (filePath.Length == nodePath.Length)
                            {
                                this.browserView.SelectedNode = node;
                                node.EnsureVisible();
                                return true;
                            }

                            parentNode = node;
                            // Setting i to -1 makes the loop restart at index 0 of the child level
                            // just entered.
                            i = -1;
                            if (!rescan)
                                continue;
                            parentNode.Expand();
                            // The handler is called directly, so the folder's listing is rebuilt
                            // from disk whether or not Expand raised AfterExpand itself.
                            browserView_AfterExpand(this, new TreeViewEventArgs(parentNode, TreeViewAction.Expand));
                            continue;
                        }
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Used when the user declines to save: the text stays in the editor, but it no longer
        /// counts as modified.
        /// </summary>
        private void SetIsDirtyFlagFalse()
        {
            this.azukiControl.Document.IsDirty = false;
        }

        /// <summary>
        /// Called with null from the focus timer or with CancelEventArgs from Closing. Yes saves
        /// and No drops the dirty flag. Cancel returns focus to the editor and, on closing, keeps
        /// the window open. Invoke blocks until the UI-thread work is done.
        /// </summary>
        private void AskUserAndSaveMemo(Object param)
        {
            // When the memo folder does not exist, no prompt is shown.
            if (!Directory.Exists(this.MemoRootPath))
                return;
            DialogResult result = ShowMessageBox(SaveDialogMessage, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
            if (result == DialogResult.Yes)
            {
                this.Invoke((ThreadStart)_logic.SaveMemo);
            }
            else if (result == DialogResult.No)
            {
                this.Invoke((ThreadStart)SetIsDirtyFlagFalse);
            }
            else
            {
                //result == cancel
                this.Invoke((FocusDelegate)this.azukiControl.Focus);
                
                //CancelEventArgsが渡された=ClosingEventから呼ばれたなら終了をキャンセルする
                if (param is CancelEventArgs)
                {
                    ((CancelEventArgs)param).Cancel = true;
                }
            }

            // Cleared once the dialog is answered, so a later tree focus can prompt again.
            _isAskingToUser = false;
        }

        public void AlertError(string message, params Object[] p)
        {
            // Formats only when arguments are given, so an error text with braces, such as an
            // exception message, is shown as it is.
            string msg = (p.Length == 0) ? message : string.Format(message, p);
            this.ShowMessageBox(msg, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
        }

        public void AlertWarning(string message, params Object[] p)
        {
            // Always runs string.Format, so the message must contain only placeholders that match
            // the arguments given.
            string msg = string.Format(message, p);
            this.ShowMessageBox(msg, MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
        }

        public DialogResult ShowMessageBox(string message , MessageBoxButtons buttons , MessageBoxIcon icon ,MessageBoxDefaultButton defaultButton)
        {
            // Every dialog in this form has the fixed title "Kotoli".
            return MessageBox.Show(message, "Kotoli", buttons, icon, defaultButton);
        }

        /// <summary>
        /// The setters replace only the field reference. The layout methods work through these
        /// properties, so a control assigned here must already be in layoutPanel to be re-docked.
        /// </summary>
        public AzukiControl Azuki { get { return this.azukiControl; } set { azukiControl = value; } }
        public TreeView BrowserView {get{ return this.browserView;} set{ this.browserView = value;}}
        public Splitter Splitter {get{return this.splitter;} set{ this.splitter = value;}}
    }
}
