/*
 * Hosts report documents under a tab strip and a menu bar, one ThreadedControl per loaded file,
 * and sends menu commands to the control on the active tab. Documents come from the command line
 * in OnLoad, from Open, or from the Generate submenu. LoadDocument and documentItem_Click each add
 * a control and a tab, then start loading. GetCurrentDocument gates nearly every command: it
 * returns the active control only when that control's IsActive is false, so those commands do
 * nothing while it is true. Menu items are found by position, so the constructor, Localize,
 * file_DropDownOpening and mainTab_OnSelectedTab must agree on the item order.
 */
using System;using System.Collections.Generic;using System.Drawing;using System.IO;using System.Windows.Forms;using System.Text;using System.Reflection;using DomData.Controls;using InForum.Resources;using InForum.DataEngine;using InForum.Document.Template.ExternalFormatedDocument;
namespace ReportingPlus
{public partial class MainForm:Form {private const string APP_EXTENSION_DESCRIPTION = "External General Language|*.i3egl";
/// <summary>
/// File filter and default extension shared by the Save and Open dialogs.
/// </summary>
private const string APP_EXTENSION_SHORTCUT = "i3egl";
/// <summary>
/// Command-line switches matched exactly, case included, in OnLoad; any other argument is treated
/// as a document path.
/// </summary>
private const string APP_REPOSITORY_OPTION = "/repository";
private const string APP_OUTPUT_OPTION = "/execute";
/// <summary>
/// Raw command-line arguments kept until OnLoad processes them.
/// </summary>
private string[] documents;
/// <summary>
/// Set by the execute switch in OnLoad; it only affects documents loaded after the switch appears
/// in the argument list.
/// </summary>
private bool executeFlag;
TabPageControl mainTab;
internal static Bitmap ProgressImg;
/// <summary>
/// Shared with the whole program and overwritten from the document whenever a tab is selected. The
/// File menu uses it to bold the matching item.
/// </summary>
internal static int GroupingType=0;
internal static int SummaryType=2;
/// <summary>
/// Drives repainting of a control while its IsActive is true; timer_Tick stops it once that is
/// false.
/// </summary>
System.Windows.Forms.Timer timer;
MenuStrip mainMenu;
ToolStripMenuItem mainTemplates;
/// <summary>
/// Marks the current choice in the template, grouping and summary submenus.
/// </summary>
Font boldFont;
internal static LicenseProxy licenseProxy;
/// <summary>
/// Runs once before any form instance exists, so the license proxy and the progress bitmap are
/// ready for every control.
/// </summary>
static MainForm() {licenseProxy=new LicenseProxy(Application.ExecutablePath);
ProgressImg=ReportingPlus.Properties.Resources.Progress;}
/// <summary>
/// Builds the whole menu structure but creates no documents; those are loaded in OnLoad. The menu
/// stays hidden until RemoveDocument is first called.
/// </summary>
public MainForm(string[]args){
Text="reporting plus";Icon=ReportingPlus.Properties.Resources.ReportingPlus;
documents=args;
Size=new Size(600,236);
Assembly assembly=Assembly.GetExecutingAssembly();
mainMenu=new MenuStrip();mainMenu.Visible=false;
boldFont=new Font(mainMenu.Font,FontStyle.Bold);
{ToolStripMenuItem item=new ToolStripMenuItem();
item.DropDownOpening+=new EventHandler(file_DropDownOpening);
mainMenu.Items.Add(item);
mainTemplates=new ToolStripMenuItem();
// Called here while mainTab is still null, so GetCurrentDocument returns null and the list gets
// only the "(empty)" placeholder.
mainTemplates_DropDownOpening(null,null);
mainTemplates.DropDownOpening+=new EventHandler(mainTemplates_DropDownOpening);
mainTemplates.DropDownItemClicked+=new ToolStripItemClickedEventHandler(this.mainTemplates_DropDownItemClicked);
item.DropDownItems.Add(mainTemplates);
ToolStripMenuItem type=new ToolStripMenuItem();
type.DropDownOpening+=new EventHandler(typeItem_DropDownOpening);
type.DropDownItemClicked+=new ToolStripItemClickedEventHandler(typeItem_DropDownItemClicked);
// The Tag values are the GroupingType codes; 3 is skipped, so clicking the matrix item sets
// GroupingType to 4.
type.DropDownItems.Add(new ToolStripMenuItem(InForum.Resources.Text.GetLocal(assembly,"VFAccording")){Tag=0});
type.DropDownItems.Add(new ToolStripMenuItem(InForum.Resources.Text.GetLocal(assembly,"VFMono")){Tag=1});
type.DropDownItems.Add(new ToolStripMenuItem(InForum.Resources.Text.GetLocal(assembly,"VFMulti")){Tag=2});
type.DropDownItems.Add(new ToolStripMenuItem(InForum.Resources.Text.GetLocal(assembly,"VFMatrix")){Tag=4});
item.DropDownItems.Add(type);
ToolStripMenuItem summaryItem=new ToolStripMenuItem();
summaryItem.DropDownOpening+=new EventHandler(summaryItem_DropDownOpening);
summaryItem.DropDownItemClicked+=new ToolStripItemClickedEventHandler(summaryItem_DropDownItemClicked);
summaryItem.DropDownItems.Add(new ToolStripMenuItem(InForum.Resources.Text.GetLocal(assembly,"GRSummary1")){Tag=0});
summaryItem.DropDownItems.Add(new ToolStripMenuItem(InForum.Resources.Text.GetLocal(assembly,"GRSummary3")){Tag=1});
summaryItem.DropDownItems.Add(new ToolStripMenuItem(InForum.Resources.Text.GetLocal(assembly,"GRSummary2")){Tag=2});
item.DropDownItems.Add(summaryItem);
item.DropDownItems.Add(new ToolStripSeparator());
ToolStripMenuItem documentItem=new ToolStripMenuItem();
item.DropDownItems.Add(documentItem);
item.DropDownItems.Add(new ToolStripSeparator());
// Tags carry the target document type for CloneInputDocument: the two enum values, then 16 and 4
// as raw numbers.
documentItem.DropDownItems.Add(new ToolStripMenuItem(InForum.Resources.Text.GetLocal(assembly,"GRDoc10")){Tag=(int)ExternalFormatedDocument.DocumentType.Report});
documentItem.DropDownItems.Add(new ToolStripMenuItem(InForum.Resources.Text.GetLocal(assembly,"GRDoc11")){Tag=(int)ExternalFormatedDocument.DocumentType.Cube});
documentItem.DropDownItems.Add(new ToolStripMenuItem(InForum.Resources.Text.GetLocal(assembly,"GRDoc16")){Tag=16});
documentItem.DropDownItems.Add(new ToolStripMenuItem(InForum.Resources.Text.GetLocal(assembly,"GRDoc4")){Tag=4});
// Only the four generate entries above get the click handler; the count must match them.
for(int index=0;index<4;index++){documentItem.DropDownItems[index].Click+=new EventHandler(documentItem_Click);}
ToolStripMenuItem saveItem=new ToolStripMenuItem();
saveItem.Click+=new EventHandler(saveItem_Click);
item.DropDownItems.Add(saveItem);
ToolStripMenuItem openItem=new ToolStripMenuItem();
openItem.Click+=new EventHandler(openItem_Click);
item.DropDownItems.Add(openItem);
item.DropDownItems.Add(new ToolStripSeparator());
ToolStripMenuItem itemAdditions=new ToolStripMenuItem();
itemAdditions.Click+=new EventHandler(itemAdditions_Click);
item.DropDownItems.Add(itemAdditions);
item.DropDownItems.Add(new ToolStripSeparator());
ToolStripMenuItem itemAnonymize=new ToolStripMenuItem();
itemAnonymize.Click+=new EventHandler(anonymiseData_Click);
item.DropDownItems.Add(itemAnonymize);
item.DropDownItems.Add(new ToolStripSeparator());
ToolStripMenuItem itemExit=new ToolStripMenuItem();
itemExit.Click+=new EventHandler(itemExit_Click);
item.DropDownItems.Add(itemExit);}
// Help menu order is language 0, separator 1, licence 2, matching the indices in Localize.
ToolStripMenuItem helpItems=new ToolStripMenuItem();
ToolStripMenuItem itemLang=new ToolStripMenuItem();
itemLang.DropDownItemClicked+=new ToolStripItemClickedEventHandler(itemLang_DropDownItemClicked);
helpItems.DropDownItems.Add(itemLang);
helpItems.DropDownItems.Add(new ToolStripSeparator());
ToolStripMenuItem itemlicence=new ToolStripMenuItem("Licencja");
itemlicence.Click+=new EventHandler(itemServiceLicence_Click);
helpItems.DropDownItems.Add(itemlicence);
mainMenu.Items.Add(helpItems);
// Hidden item reached through Ctrl+Shift+F2; it exports the active document's external data space
// to a file.
ToolStripMenuItem externalSave=new ToolStripMenuItem();
externalSave.Visible=false;
externalSave.ShortcutKeys=Keys.F2 | Keys.Shift | Keys.Control;
externalSave.Click+=new EventHandler(externalSave_Click);
mainMenu.Items.Add(externalSave);
// Hidden item reached through Ctrl+F12; it dumps the processing error trace.
ToolStripMenuItem diagnostic=new ToolStripMenuItem();
diagnostic.Visible=false;
diagnostic.ShortcutKeys=Keys.F12 | Keys.Control;
diagnostic.Click+=new EventHandler(diagnostic_Click);
mainMenu.Items.Add(diagnostic);
// Needs every menu item above to exist, because it assigns all texts by index.
Localize();
mainTab=new TabPageControl();
mainTab.ShowCloseButtonOnPages=true;
mainTab.TabHeight=26;
mainTab.OnSelectedTab+=new TabPageControl.SelectionTabDelegate(mainTab_OnSelectedTab);
mainTab.OnClosingTab+=new TabPageControl.CloseTabDelegate(mainTab_OnClosingTab);
mainTab.Dock=DockStyle.Top;
// Stays hidden until at least two documents are open; each load path resets this.
mainTab.Visible=false;
Controls.Add(mainTab);
Controls.Add(mainMenu);
timer=new System.Windows.Forms.Timer();
timer.Interval=600;
timer.Tick+=new EventHandler(timer_Tick);}

/// <summary>
/// Writes the trace to Diags.txt in the TEMP folder, overwriting any earlier file, and opens it
/// with the associated program. Nothing happens when the trace is empty.
/// </summary>
void diagnostic_Click(object sender,EventArgs e) {
ThreadedControl td=GetCurrentDocument(true);
if(td==null)return;
if(!string.IsNullOrEmpty(td.ProcessingErrorTrace(false))){string fileName=Environment.GetEnvironmentVariable("TEMP") + @"\Diags.txt";
File.WriteAllText(fileName,td.ProcessingErrorTrace(false));
System.Diagnostics.Process.Start(fileName);}}

void anonymiseData_Click(object sender,EventArgs e){
ThreadedControl control=GetCurrentDocument(true);
if(control!=null)control.AnonymiseData();}

void itemServiceLicence_Click(object sender,EventArgs e) {
ThreadedControl activeControl=GetCurrentDocument(true);
if(activeControl==null)
return;
// The activation dialog is tied to the vendor of the active document, so it cannot open without
// one.
ActivationForm activationForm=new ActivationForm(activeControl.Document.Vendor);
activationForm.ShowDialog();
activationForm.Dispose();}

void itemLang_DropDownItemClicked(object sender,ToolStripItemClickedEventArgs e) {
// The language enum stored in each item's Tag is applied, and Localize then rebuilds every text,
// including this submenu.
InForum.Resources.Text.SetCurrentLanguage((InForum.Resources.Text.Languages)e.ClickedItem.Tag,true);Localize();}

/// <summary>
/// Sets menu texts by fixed index from the resource keys and rebuilds the language list with the
/// current language checked. Separators at 3, 5, 8, 10 and 12 get no text.
/// </summary>
void Localize() {Assembly assembly=Assembly.GetExecutingAssembly();
mainMenu.Items[0].Text=InForum.Resources.Text.GetLocal(assembly,"GRFile");
ToolStripItemCollection filesItems=(mainMenu.Items[0] as ToolStripMenuItem).DropDownItems;
filesItems[0].Text=InForum.Resources.Text.GetLocal(assembly,"GRTemplate");
filesItems[1].Text=InForum.Resources.Text.GetLocal(assembly,"VisualForm");
filesItems[2].Text=InForum.Resources.Text.GetLocal(assembly,"GRSummary");
filesItems[4].Text=InForum.Resources.Text.GetLocal(assembly,"GRGenerate");
filesItems[6].Text=InForum.Resources.Text.GetLocal(assembly,"GRSave");
filesItems[7].Text=InForum.Resources.Text.GetLocal(assembly,"GROpen");
filesItems[9].Text=InForum.Resources.Text.GetLocal(assembly,"GRSendAdditions");
filesItems[11].Text=InForum.Resources.Text.GetLocal(assembly,"GRAnonymise");
filesItems[13].Text=InForum.Resources.Text.GetLocal(assembly,"GRExit");
mainMenu.Items[1].Text=InForum.Resources.Text.GetLocal(assembly,"help");
ToolStripItemCollection helpItems=(mainMenu.Items[1] as ToolStripMenuItem).DropDownItems;
helpItems[0].Text=InForum.Resources.Text.GetLocal(assembly,"lang");
helpItems[2].Text=InForum.Resources.Text.GetLocal(assembly,"licence");
InForum.Resources.Text.LanguagesInfo[] languages=InForum.Resources.Text.GetAvailableLanguages();
ToolStripMenuItem itemLang=helpItems[0] as ToolStripMenuItem;
itemLang.DropDownItems.Clear();
for(int index=0;index<languages.Length;index++) {
// The language's icon handle is turned into a bitmap for the menu image.
ToolStripMenuItem item=new ToolStripMenuItem(languages[index].Name,Bitmap.FromHicon(languages[index].Icon.Handle));
item.Checked=InForum.Resources.Text.GetCurrentLanguage().Language==languages[index].Language;
item.Tag=languages[index].Language;
itemLang.DropDownItems.Add(item);}}

void file_DropDownOpening(object sender,EventArgs e){
ThreadedControl current=GetCurrentDocument(true);
if(current==null)return;
bool saveToRepository=current.SaveToRepository;
// A null state means the repository is used; string.Empty means it is not. The value is stored in
// the additions item's Tag as a cache.
object state=saveToRepository ? null : (object)string.Empty;
ToolStripItemCollection fileItems=(mainMenu.Items[0] as ToolStripMenuItem).DropDownItems;
// Updates visibility only when the stored state differs. For example, a first document without the
// repository finds Tag null and state "", so it hides items 9 and 10 and stores "". Reopening the
// menu then skips the update.
if(fileItems[9].Tag!=state){fileItems[9].Visible=saveToRepository;fileItems[9].Tag=state;fileItems[10].Visible=saveToRepository;}}

void itemAdditions_Click(object sender,EventArgs e){
ThreadedControl td=GetCurrentDocument(true);
if(td!=null){string ret=td.PutAddition();
// PutAddition returns null on success, which shows the saved message with an information icon. Any
// returned text is shown as an error.
MessageBox.Show((ret==null) ? InForum.Resources.Text.GetLocal(Assembly.GetExecutingAssembly(),"GRSettingsSave"):ret,InForum.Resources.Text.GetLocal(Assembly.GetExecutingAssembly(),"ExportToFile"),MessageBoxButtons.OK,(ret==null) ? MessageBoxIcon.Asterisk : MessageBoxIcon.Error);}}

void externalSave_Click(object sender,EventArgs e) {
ThreadedControl activeControl=GetCurrentDocument(true);
if(activeControl==null)return;
using(SaveFileDialog dialog=new SaveFileDialog()){
dialog.AddExtension=true;
dialog.Filter="External Data Space |*.i3edl";
dialog.RestoreDirectory=true;
if(dialog.ShowDialog()==DialogResult.OK){
// FileMode.Create replaces an existing file of the same name with the bytes from
// GetExternalDataSpace.
byte[] p=activeControl.Document.GetExternalDataSpace();
using(FileStream fs=new FileStream(dialog.FileName,FileMode.Create,FileAccess.Write,FileShare.None))
fs.Write(p,0,p.Length);}}}

void summaryItem_DropDownItemClicked(object sender,ToolStripItemClickedEventArgs e){
// Stores the chosen summary code globally, then ChangeTemplate(null) makes the active document
// rebuild with it.
SummaryType=(int)e.ClickedItem.Tag;
ThreadedControl control=GetCurrentDocument(true);
if(control!=null)control.ChangeTemplate(null);}

void summaryItem_DropDownOpening(object sender,EventArgs e){
ToolStripMenuItem typeItem=sender as ToolStripMenuItem;
if(typeItem==null)return;
// Bolds the entry whose Tag equals the current code. Tags are boxed ints, so the cast needs every
// entry to carry one.
foreach(ToolStripItem tsi in typeItem.DropDownItems) tsi.Font=((int)tsi.Tag==SummaryType) ? boldFont : typeItem.Font;}

void typeItem_DropDownOpening(object sender,EventArgs e){
ToolStripMenuItem typeItem=sender as ToolStripMenuItem;
if(typeItem==null)return;
foreach(ToolStripItem tsi in typeItem.DropDownItems) tsi.Font=((int)tsi.Tag==GroupingType) ? boldFont : typeItem.Font;}

void typeItem_DropDownItemClicked(object sender,ToolStripItemClickedEventArgs e){
GroupingType=(int)e.ClickedItem.Tag;
ThreadedControl control=GetCurrentDocument(true);
if(control!=null)control.ChangeTemplate(null);}

void saveItem_Click(object sender,EventArgs e) {
ThreadedControl activeControl=GetCurrentDocument(true);
if(activeControl==null)return;
SaveFileDialog dialog=new SaveFileDialog();
dialog.DefaultExt=APP_EXTENSION_SHORTCUT;
dialog.Filter=APP_EXTENSION_DESCRIPTION;
dialog.AddExtension=true;
// The dialog suggests the control's proposed name and appends the default extension when the user
// omits it.
dialog.FileName=activeControl.ProposedFileName(false);
if(dialog.ShowDialog()==DialogResult.OK)
activeControl.Save(dialog.FileName);}

void openItem_Click(object sender,EventArgs e) {OpenFileDialog dialog=new OpenFileDialog();
// After loading, the last tab is activated even if LoadDocument added nothing, and the tab strip
// shows only with two or more tabs.
dialog.DefaultExt=APP_EXTENSION_SHORTCUT;dialog.Filter=APP_EXTENSION_DESCRIPTION;dialog.AddExtension=true;if(dialog.ShowDialog()==DialogResult.OK){LoadDocument(dialog.FileName,ReportingPlus.Properties.Settings.Default.RDLTemplate);if(mainTab.Tabs.Count>0){mainTab.ActiveTab=mainTab.Tabs[mainTab.Tabs.Count-1];}mainTab.Visible=mainTab.Tabs.Count>1;}}

void documentItem_Click(object sender,EventArgs e) {
ToolStripItem tsi=sender as ToolStripItem;
if(e!=null && tsi!=null && tsi.Tag!=null){
ThreadedControl tc=GetCurrentDocument(true);
if(tc!=null){
// The new document shares the source's input but takes the type from the menu Tag and a copy of
// its data space. It gets its own tab, labelled with the menu text, and the timer starts while it
// loads.
ExternalFormatedDocument newDoc=tc.CloneInputDocument((int)tsi.Tag);
ThreadedControl control=new ThreadedControl(newDoc,tc.CloneDataSpace());
control.Dock=DockStyle.Fill;
Controls.Add(control);
control.BringToFront();
mainTab.Tabs.Add(new TabPageItem(newDoc.Name + " (" + tsi.Text + ")",control));
mainTab.Visible=true;
mainTab.SetActiveTabByIndex(mainTab.Tabs.Count-1);
mainTab.Refresh();
SetAppTitle();
control.StartLoading();
timer.Start();}}}

void mainTemplates_DropDownItemClicked(object sender,ToolStripItemClickedEventArgs e){
// The "(empty)" placeholder has a null Tag and is ignored. Paths that no longer exist on disk are
// skipped silently.
if(e!=null && e.ClickedItem.Tag!=null){
string newTemplateFile=e.ClickedItem.Tag as string;
if(File.Exists(newTemplateFile)){
ThreadedControl tc=GetCurrentDocument(true);
if(tc!=null) tc.ChangeTemplate(newTemplateFile);}}}

void mainTemplates_DropDownOpening(object sender,EventArgs e){
mainTemplates.DropDownItems.Clear();
ThreadedControl tc=GetCurrentDocument(true);
if(tc!=null){
List<KeyValuePair<string,string>>fileDescription=tc.GetTemplates();
if(fileDescription!=null){string defFile=tc.Document.RdlTemplatePath;
// Templates are ordered by their display text; the Key holds the file path.
fileDescription.Sort(delegate(KeyValuePair<string,string>pair1,KeyValuePair<string,string>pair2){return pair1.Value.CompareTo(pair2.Value);});
// The template whose path matches the document's current template, ignoring case, is shown bold.
foreach(KeyValuePair<string, string>pair in fileDescription){ToolStripMenuItem tsi=new ToolStripMenuItem(pair.Value);tsi.Tag=pair.Key;if(string.Compare(pair.Key,defFile,StringComparison.OrdinalIgnoreCase)==0){tsi.Font=boldFont;}mainTemplates.DropDownItems.Add(tsi);}}}
// A placeholder keeps the submenu from being empty when there is no ready document or no template.
if(mainTemplates.DropDownItems.Count==0)mainTemplates.DropDownItems.Add(new ToolStripMenuItem("(empty)"));}

void itemExit_Click(object sender,EventArgs e){Close();}

void mainTab_OnSelectedTab(TabPageItem tab){
if(tab==null)return;
ThreadedControl tc=tab.Page as ThreadedControl;
if(tc!=null){ToolStripItemCollection fileItems=(mainMenu.Items[0] as ToolStripMenuItem).DropDownItems;
// Template, grouping and summary items work only for report documents that do not force RDL.
// Additions are enabled only for cube documents.
bool isRDL=tc.Document.DoumentType==(int)ExternalFormatedDocument.DocumentType.Report && tc.Document.ForceRDL==0;
for(int index=0;index<3;index++)fileItems[index].Enabled=isRDL;
fileItems[9].Enabled=tc.Document.DoumentType==(int)ExternalFormatedDocument.DocumentType.Cube;
// Copies the document's settings into the shared fields so the bold marks in the submenus follow
// the selected tab.
SummaryType=tc.Document.Summary;
GroupingType=tc.Document.VisualForm;
tc.Focus();
// The timer resumes only for a tab whose control still reports IsActive.
if(tc.IsActive)timer.Start();}}

/// <summary>
/// Cancel stops the tab control from removing the tab itself; RemoveDocument removes and disposes
/// it. While the active control is busy, RemoveDocument gets null and only maximizes the window.
/// </summary>
void mainTab_OnClosingTab(EventClosingArgs e){RemoveDocument(GetCurrentDocument(true));e.Cancel=true;}

/// <summary>
/// Invalidates the active control on every tick while it is active, and stops the timer at the
/// first tick where it is not.
/// </summary>
void timer_Tick(object sender,EventArgs e){
TabPageItem TPI=mainTab.ActiveTab;
if(TPI!=null){ThreadedControl control=TPI.Page as ThreadedControl;
if(control!=null && control.IsActive)control.Invalidate();else timer.Stop();}}

protected override void OnLoad(EventArgs e){
base.OnLoad(e);
try {string templateName=ReportingPlus.Properties.Settings.Default.RDLTemplate;
// Arguments are read in order. For example, with "a.i3egl /execute b.i3egl" only b loads with
// ExecuteShell turned off.
for(int index=0;index<this.documents.Length;index++){
if(this.documents[index]==APP_REPOSITORY_OPTION){/*nothing do*/}
else if(this.documents[index]==APP_OUTPUT_OPTION){executeFlag=true;}
else LoadDocument(documents[index],templateName);}
// If no document could be loaded the form closes at once. Any exception during loading is only
// shown in a message box.
if(mainTab.Tabs.Count==0){Close();}else{mainTab.ActiveTab=mainTab.Tabs[0];}mainTab.Visible=mainTab.Tabs.Count>1;
}catch(Exception ex){MessageBox.Show(ex.Message);}}

/// <summary>
/// Joins non-empty tab titles with " &amp; ". For example, tabs "A (x)" and "B (y)" give "A (x)
/// &amp; B (y) - reporting plus", and no tabs give just "reporting plus".
/// </summary>
void SetAppTitle(){StringBuilder mainCaption=new StringBuilder();
if(mainTab.Tabs !=null){foreach(TabPageItem tpi in mainTab.Tabs){if(tpi.Text.Length>0){if(mainCaption.Length>0)mainCaption.Append(" & ");mainCaption.Append(tpi.Text);}}}
mainCaption.Append((mainCaption.Length>0) ? " - " : "").Append("reporting plus");
Text=mainCaption.ToString();}

internal void LoadDocument(string fileName,string templateFolder){
if(!File.Exists(fileName))return;
// A file with the .i3skgl extension is swapped for the name that Program.ReadConfig returns.
if(string.Compare(Path.GetExtension(fileName),".i3skgl",true)==0){fileName=Program.ReadConfig(fileName);}
ExternalFormatedDocument doc=Program.PrepareEGLDocument(fileName);
// If the file is missing or PrepareEGLDocument returns null, no tab is added. The caller must
// still pick and activate a tab.
if(doc!=null){if(!string.IsNullOrEmpty(templateFolder))doc.Templates.Add(new ExternalTemplate(templateFolder));
if(!string.IsNullOrEmpty(Program.splitColumn))doc.SplitColumn=Program.splitColumn;
ThreadedControl control=new ThreadedControl(doc,null);
// Set only when the execute switch came earlier on the command line.
if(this.executeFlag)control.ExecuteShell=false;
control.Dock=DockStyle.Fill;
Controls.Add(control);
control.BringToFront();
// The tab label uses the resource key "GRDoc" plus the numeric type, for example "GRDoc4" for type
// 4.
mainTab.Tabs.Add(new TabPageItem(doc.Name + " (" + InForum.Resources.Text.GetLocal(Assembly.GetExecutingAssembly(),"GRDoc" + doc.DoumentType.ToString()) + ")",control));
SetAppTitle();
control.StartLoading();}}

/// <summary>
/// Any call makes the menu bar visible. A null control only maximizes the window.
/// </summary>
internal void RemoveDocument(Control ctrl){mainMenu.Visible=true;
if(ctrl==null){WindowState=FormWindowState.Maximized;return;}
bool found=false;
// Removes the tab whose page is this control, detaches the control from the form and disposes it.
// found records whether the active tab still pointed to the removed one.
for(int index=0;index<mainTab.Tabs.Count;index++){TabPageItem tpi=mainTab.Tabs[index];if(tpi.Page==ctrl){mainTab.Tabs.Remove(tpi);Controls.Remove(tpi.Page);tpi.Page.Dispose();found=mainTab.ActiveTab==tpi;}}
// Closing the last document closes the form. Otherwise the first tab becomes active if the removed
// tab was the active one.
if(mainTab.Tabs.Count==0){Close();}else if(found) {mainTab.SetActiveTabByIndex(0);}
mainTab.Visible=(mainTab.Tabs !=null && mainTab.Tabs.Count>1);
mainTab.Refresh();SetAppTitle();}

/// <summary>
/// With considerState true, a control whose IsActive is true counts as absent. It also returns null
/// before mainTab exists or when no tab is active.
/// </summary>
ThreadedControl GetCurrentDocument(bool considerState){ThreadedControl ctrl=null;TabPageItem TPI=(mainTab!=null) ? mainTab.ActiveTab : null;
if(TPI!=null)ctrl=TPI.Page as ThreadedControl;
if(considerState){if(ctrl==null || ctrl.IsActive)ctrl=null;}return ctrl;}

/// <summary>
/// Both painting overrides are empty, so the form draws nothing itself and everything visible comes
/// from its child controls.
/// </summary>
protected override void OnPaintBackground(PaintEventArgs e){}

protected override void OnPaint(PaintEventArgs e){}}}
