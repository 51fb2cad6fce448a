/*
 * Lays out the three panes registered in the constructor as a binary tree of Leaf and Branch
 * records, and shows that tree as nested SplitContainers. Dragging a pane's title onto another
 * pane either splits the target at the nearest edge or swaps the two panes; dropped files go to
 * loadFile. Every change to the tree goes through Rebuild, which discards the old split
 * containers, builds new ones from the tree, collapses the Prepared pane when it is unavailable,
 * and then fits Prepared's height to its image. Before the tree changes, CaptureSizes reads the
 * live splitter positions back into fractions so that manual resizing is kept.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;

namespace MZ700GraphicConverterCs;

public sealed class PreviewWorkspace:UserControl
{
 /// <summary>
 /// The drag payload in this format is dragToken followed by the pane's enum name.
 /// </summary>
 const string DragFormat="MZ700GraphicConverter.PreviewPane"; readonly Action<string> loadFile;
 abstract record LayoutNode;
 sealed record Leaf(PreviewPane Pane):LayoutNode;
 /// <summary>
 /// Vertical puts the children side by side. Fraction is the first child's share of the space
 /// beside the splitter. Compact fixes Panel2 at 334 plus the scrollbar width plus 2 pixels.
 /// </summary>
 sealed record Branch(Orientation Orientation,LayoutNode First,LayoutNode Second,double Fraction,bool Compact=false):LayoutNode;
 /// <summary>
 /// Pane containers last the whole life of the control, while splits is emptied on every rebuild.
 /// observed keeps event handlers from being attached twice to the same control.
 /// </summary>
 readonly Dictionary<PreviewPane,Panel> panes=new();readonly Dictionary<Branch,SplitContainer> splits=new();readonly HashSet<Control> observed=new();
 readonly Panel dropMarker=new(){BackColor=SystemColors.Highlight,Enabled=false,Visible=false};
 /// <summary>
 /// The random token scopes pane drags to this instance, so ReadDrag rejects payloads from any
 /// other workspace.
 /// </summary>
 readonly ToolTip hints=new();readonly ContextMenuStrip menu=new();bool preparedAvailable;Size? preparedImageSize;bool fittingPrepared;bool rebuilding;int preparedWidth;PreviewPane? dropTarget;DockStyle dropSide;readonly string dragToken=Guid.NewGuid().ToString("N")+":";
 LayoutNode layout=DefaultLayout();

 /// <summary>
 /// Source takes the left 60%, and Prepared sits above Results on the right. The outer branch is
 /// compact, so the right column keeps a fixed width.
 /// </summary>
 static LayoutNode DefaultLayout()=>new Branch(Orientation.Vertical,new Leaf(PreviewPane.Source),new Branch(Orientation.Horizontal,
  new Leaf(PreviewPane.Prepared),new Leaf(PreviewPane.Results),.44402985074626866,false),.6,true);
 public PreviewWorkspace(Control source,Label sourceTitle,Control prepared,Label preparedTitle,Control results,Label resultsTitle,Action<string> loadFile)
 {
  this.loadFile=loadFile;Size=new Size(940,540);menu.Items.Add("レイアウトを初期化",null,(_,_)=>ResetLayout());
  AddPane(PreviewPane.Source,source,sourceTitle);AddPane(PreviewPane.Prepared,prepared,preparedTitle);
  // Only a change in width re-fits the height, because the fitted image scale depends on width
  // alone.
  panes[PreviewPane.Prepared].SizeChanged+=(_,_)=>{int width=panes[PreviewPane.Prepared].Width;if(width==preparedWidth)return;preparedWidth=width;FitPreparedHeight();};
  AddPane(PreviewPane.Results,results,resultsTitle);Rebuild();
 }
 void AddPane(PreviewPane pane,Control content,Label title)
 {
  // Adding the title after the content lets the title dock to the top first, so the filled content
  // takes the rest of the space.
  Panel container=new(){Dock=DockStyle.Fill,BorderStyle=BorderStyle.Fixed3D};content.Dock=DockStyle.Fill;
  title.Dock=DockStyle.Top;title.Height=26;title.AutoEllipsis=true;title.Cursor=Cursors.SizeAll;title.ContextMenuStrip=menu;container.Controls.Add(content);container.Controls.Add(title);
  panes.Add(pane,container);hints.SetToolTip(title,"見出しをドラッグして移動します。\n移動先の端では左右・上下に配置、中央では位置を交換します。\n境界線をドラッグしてサイズを調整できます。");
  // Each pane has its own press location, and null means no drag is armed.
  Point? anchor=null;
  title.MouseDown+=(_,e)=>anchor=e.Button==MouseButtons.Left?e.Location:null;title.MouseUp+=(_,_)=>anchor=null;
  title.MouseMove+=(_,e)=>
  {
   if(anchor is not Point start||e.Button!=MouseButtons.Left)return;
   // A drag starts only once the pointer leaves a system drag rectangle centred on the press
   // point. For example, a press at (10,10) with a 4x4 drag size gives the area (8,8,4,4).
   Rectangle dragArea=new(start.X-SystemInformation.DragSize.Width/2,start.Y-SystemInformation.DragSize.Height/2,
    SystemInformation.DragSize.Width,SystemInformation.DragSize.Height);
   if(dragArea.Contains(e.Location))return;anchor=null;
   // DoDragDrop blocks until the drag ends, so the finally clears the marker whether the drag was
   // dropped, cancelled or released elsewhere.
   try{title.DoDragDrop(new DataObject(DragFormat,dragToken+pane),DragDropEffects.Move);}
   finally{ClearDrop();}
  };Observe(container,pane);
 }
 void Observe(Control control,PreviewPane pane)
 {
  // Hooks the whole subtree, including controls added later, so a drop anywhere inside a pane
  // counts for that pane. The marker is skipped because it is temporarily parented inside a pane.
  if(ReferenceEquals(control,dropMarker)||!observed.Add(control))return;control.AllowDrop=true;
  control.ControlAdded+=(_,e)=>Observe(e.Control,pane);control.Disposed+=(_,_)=>observed.Remove(control);
  control.DragEnter+=(_,e)=>UpdateDrop(pane,e);control.DragOver+=(_,e)=>UpdateDrop(pane,e);control.DragLeave+=(_,_)=>ClearDrop();
  control.DragDrop+=(_,e)=>
  {
   if(ReadDrag(e.Data) is PreviewPane dragged)
   {
    // Drop coordinates are in screen space and are converted to the target container's client
    // coordinates.
    Point point=panes[pane].PointToClient(new Point(e.X,e.Y));DockStyle side=GetSide(panes[pane],point);ClearDrop();MovePane(dragged,pane,side);return;
   }
   // Only the first dropped path is loaded.
   if(e.Data?.GetData(DataFormats.FileDrop) is string[] paths&&paths.Length>0){ClearDrop();loadFile(paths[0]);}
  };
  foreach(Control child in control.Controls)Observe(child,pane);
 }
 PreviewPane? ReadDrag(IDataObject? data)
 {
  // Enum.IsDefined rejects numeric strings that parse but name no pane.
  if(data?.GetData(DragFormat,false) is string payload&&payload.StartsWith(dragToken,StringComparison.Ordinal)
   &&Enum.TryParse(payload[dragToken.Length..],out PreviewPane pane)&&Enum.IsDefined(pane))return pane;return null;
 }
 static DockStyle GetSide(Control pane,Point point)
 {
  // Normalises the point to 0..1, and Max(1, …) avoids dividing by zero for an empty pane.
  double x=(double)point.X/Math.Max(1,pane.Width),y=(double)point.Y/Math.Max(1,pane.Height);
  // Picks the nearest edge, with ties going to the earlier entry. For example, x=.1 and y=.5 gives
  // Left at .1, which is under .25. At x=.4 and y=.5 the minimum is .4, so the result is Fill,
  // which means swap.
  var edge=new[]{(x,DockStyle.Left),(1-x,DockStyle.Right),(y,DockStyle.Top),(1-y,DockStyle.Bottom)}.MinBy(static item=>item.Item1);
  return edge.Item1<.25?edge.Item2:DockStyle.Fill;
 }
 void UpdateDrop(PreviewPane target,DragEventArgs e)
 {
  if(ReadDrag(e.Data) is PreviewPane source&&source!=target)
  {
   e.Effect=DragDropEffects.Move;Panel host=panes[target];
   DockStyle side=GetSide(host,host.PointToClient(new Point(e.X,e.Y)));
   // Redraws the marker only when the target or side changes.
   if(dropTarget==target&&dropSide==side)return;ClearDrop();dropTarget=target;dropSide=side;
   host.Controls.Add(dropMarker);Rectangle client=host.ClientRectangle;
   // Edges are marked with a quarter-wide strip and Fill with the central half. The right and
   // bottom strips subtract from the full size so odd sizes still reach the edge.
   dropMarker.Bounds=side switch
   {
    DockStyle.Left=>new Rectangle(0,0,client.Width/4,client.Height),
    DockStyle.Right=>new Rectangle(client.Width*3/4,0,client.Width-client.Width*3/4,client.Height),
    DockStyle.Top=>new Rectangle(0,0,client.Width,client.Height/4),
    DockStyle.Bottom=>new Rectangle(0,client.Height*3/4,client.Width,client.Height-client.Height*3/4),
    _=>new Rectangle(client.Width/4,client.Height/4,client.Width/2,client.Height/2)
   };
   dropMarker.BringToFront();dropMarker.Show();
  }
  else{ClearDrop();e.Effect=e.Data?.GetDataPresent(DataFormats.FileDrop)==true?DragDropEffects.Copy:DragDropEffects.None;}
 }
 void ClearDrop()
 {
  // Detaching the marker keeps it out of the pane's control tree between drags.
  dropMarker.Hide();dropMarker.Parent?.Controls.Remove(dropMarker);dropTarget=null;
 }
 public void MovePane(PreviewPane source,PreviewPane target,DockStyle side)
 {
  if(!Enum.IsDefined(source)||!Enum.IsDefined(target)||side is not (DockStyle.Fill or DockStyle.Left or DockStyle.Right or DockStyle.Top or DockStyle.Bottom))
   throw new ArgumentException("Invalid preview layout destination.");
  // Without preserveCompact, every captured branch loses Compact, so moving a pane frees the
  // fixed-width column.
  if(source==target)return;layout=CaptureSizes(layout);
  if(side==DockStyle.Fill)layout=Map(layout,pane=>new Leaf(pane==source?target:pane==target?source:pane));
  else
  {
   // Removing the source collapses its parent branch into the sibling. For example, moving Results
   // left of Source in the default layout leaves Source|Prepared, and then Source becomes a
   // half-and-half Results|Source branch.
   layout=Remove(layout,source)!;Leaf sourceLeaf=new(source),targetLeaf=new(target);bool beforeTarget=side is DockStyle.Left or DockStyle.Top;
   Branch adjacent=new(side is DockStyle.Left or DockStyle.Right?Orientation.Vertical:Orientation.Horizontal,
    beforeTarget?sourceLeaf:targetLeaf,beforeTarget?targetLeaf:sourceLeaf,.5);
   layout=Map(layout,pane=>pane==target?adjacent:new Leaf(pane));
  }
  Rebuild();
 }
 public void ResetLayout(){layout=DefaultLayout();Rebuild();}
 /// <summary>
 /// Keeps Compact only where the fixed column is still at its compact width, so a layout restored
 /// later rebuilds it fixed.
 /// </summary>
 public PreviewLayout CaptureLayout()
 {
  static PreviewLayout Snapshot(LayoutNode node)=>node switch
  {
   Leaf leaf=>new(leaf.Pane,null,null,null,.5,false),
   Branch branch=>new(null,branch.Orientation,Snapshot(branch.First),Snapshot(branch.Second),branch.Fraction,branch.Compact),
   _=>throw new InvalidOperationException()
  };
  return Snapshot(CaptureSizes(layout,true));
 }
 public bool RestoreLayout(PreviewLayout saved)
 {
  static LayoutNode Restore(PreviewLayout node)=>node.Pane is PreviewPane pane?new Leaf(pane):
   new Branch(node.Split!.Value,Restore(node.First!),Restore(node.Second!),node.Fraction,node.Compact);
  // An invalid saved layout returns false and leaves the current layout untouched.
  if(!saved.IsValid)return false;layout=Restore(saved);Rebuild();return true;
 }
 LayoutNode CaptureSizes(LayoutNode node,bool preserveCompact=false)
 {
  // The tree must be the one last built, because each branch is looked up in splits.
  if(node is not Branch branch)return node;SplitContainer split=splits[branch];
  int size=(branch.Orientation==Orientation.Vertical?split.Width:split.Height)-split.SplitterWidth;
  // A collapsed panel keeps the stored fraction. Otherwise, for example, a width of 905 minus a
  // splitter of 5 gives a size of 900, and a distance of 540 gives .6.
  double fraction=split.Panel1Collapsed||split.Panel2Collapsed?branch.Fraction:(double)split.SplitterDistance/Math.Max(1,size);
  int compactWidth=334+SystemInformation.VerticalScrollBarWidth+2;
  // Compact survives only while Panel2 is within 1 pixel of the compact width, meaning the user
  // has not dragged the splitter.
  bool compact=preserveCompact&&branch.Compact&&Math.Abs(size-split.SplitterDistance-compactWidth)<=1;
  return branch with{First=CaptureSizes(branch.First,preserveCompact),Second=CaptureSizes(branch.Second,preserveCompact),Fraction=fraction,Compact=compact};
 }
 static LayoutNode Map(LayoutNode node,Func<PreviewPane,LayoutNode> map)=>node switch
 {
  Leaf leaf=>map(leaf.Pane),
  Branch branch=>branch with{First=Map(branch.First,map),Second=Map(branch.Second,map)},
  _=>throw new InvalidOperationException()
 };
 /// <summary>
 /// When a child loses its pane, the branch is replaced by the remaining child.
 /// </summary>
 static LayoutNode? Remove(LayoutNode node,PreviewPane pane)=>node switch
 {
  Leaf leaf=>leaf.Pane==pane?null:leaf,
  Branch branch=>Remove(branch.First,pane) is LayoutNode first
   ?Remove(branch.Second,pane) is LayoutNode second?branch with{First=first,Second=second}:first
   :Remove(branch.Second,pane),
  _=>throw new InvalidOperationException(),
 };
 void Rebuild()
 {
  // The rebuilding flag makes FitPreparedHeight ignore the SizeChanged events raised during
  // construction.
  rebuilding=true;SuspendLayout();
  try
  {
   ClearDrop();
   // The pane containers are detached before the old controls are disposed, so the disposal does
   // not take the persistent panes with it.
   foreach(Panel pane in panes.Values)pane.Parent?.Controls.Remove(pane);
   while(Controls.Count>0)Controls[0].Dispose();splits.Clear();MinimumSize=Minimum(layout);Controls.Add(Build(layout,ClientSize));ApplyVisibility(layout);
  }
  finally{ResumeLayout(true);rebuilding=false;}
  // Windows Forms applies splitter distances before parent clients are final. Complete the
  // cascade before capturing a fraction or relying on fill-based text layouts after Load.
  CompletePaneLayout();
  FitPreparedHeight();
 }
 void CompletePaneLayout()
 {
  // Recurses only through split panels, laying out each level before its children.
  void Arrange(Control control)
  {
   control.PerformLayout();
   if(control is SplitContainer split){Arrange(split.Panel1);Arrange(split.Panel2);}
   else if(control is SplitterPanel panel)foreach(Control child in panel.Controls)Arrange(child);
  }
  foreach(Control control in Controls)Arrange(control);
 }
 Control Build(LayoutNode node,Size size)
 {
  if(node is Leaf leaf)return panes[leaf.Pane];
  Branch branch=(Branch)node;
  Size pair=Minimum(node),first=Minimum(branch.First),second=Minimum(branch.Second);
  int firstMinimum=branch.Orientation==Orientation.Vertical?first.Width:first.Height;
  int secondMinimum=branch.Orientation==Orientation.Vertical?second.Width:second.Height;
  // Sizing the container to at least its minimum before setting SplitterDistance gives the clamp a
  // usable total.
  SplitContainer split=new(){Dock=DockStyle.Fill,Orientation=branch.Orientation,SplitterWidth=5,
   Size=new Size(Math.Max(pair.Width,size.Width),Math.Max(pair.Height,size.Height)),
   FixedPanel=branch.Compact?FixedPanel.Panel2:FixedPanel.None};
  int total=(branch.Orientation==Orientation.Vertical?split.Width:split.Height)-split.SplitterWidth;
  // For example, with a compact total of 935 and a 17-pixel scrollbar, the distance is 582. Either
  // result is clamped so both children keep their minimum sizes.
  split.SplitterDistance=Math.Clamp(branch.Compact
   ?total-334-SystemInformation.VerticalScrollBarWidth-2
   :(int)Math.Round(total*branch.Fraction),firstMinimum,total-secondMinimum);
  split.Panel1MinSize=firstMinimum;split.Panel2MinSize=secondMinimum;
  splits.Add(branch,split);
  split.Panel1.Controls.Add(Build(branch.First,split.Panel1.ClientSize));split.Panel2.Controls.Add(Build(branch.Second,split.Panel2.ClientSize));
  split.SizeChanged+=(_,_)=>FitPreparedHeight();
  return split;
 }
 /// <summary>
 /// Each leaf needs 80x80, and each split adds 5 pixels. The default layout therefore needs
 /// 165x165.
 /// </summary>
 static Size Minimum(LayoutNode node)=>node switch
 {
  Leaf=>new Size(80,80),
  Branch{Orientation:Orientation.Vertical}branch=>Combine(branch,true),
  Branch branch=>Combine(branch,false),
  _=>throw new InvalidOperationException()
 };
 static Size Combine(Branch branch,bool vertical)
 {
  Size first=Minimum(branch.First),second=Minimum(branch.Second);
  return vertical
   ?new Size(first.Width+second.Width+5,Math.Max(first.Height,second.Height))
   :new Size(Math.Max(first.Width,second.Width),first.Height+second.Height+5);
 }
 public void SetPreparedAvailable(bool available)
 {
  if(preparedAvailable==available)return;
  preparedAvailable=available;ApplyVisibility(layout);
  CompletePaneLayout();
  FitPreparedHeight();
 }
 public void SetPreparedImageSize(Size? size)
 {
  if(preparedImageSize==size)return;
  preparedImageSize=size;FitPreparedHeight();
 }
 void FitPreparedHeight()
 {
  // The fittingPrepared flag stops re-entry, since setting SplitterDistance raises SizeChanged,
  // which calls this method again.
  if(rebuilding||fittingPrepared||!preparedAvailable||preparedImageSize is not Size image||image.Width<=0||image.Height<=0)return;
  Panel prepared=panes[PreviewPane.Prepared];
  // Fitting applies only when Prepared sits directly in a top/bottom split with both panels shown.
  if(prepared.Parent is not SplitterPanel splitPanel||splitPanel.Parent is not SplitContainer split||split.IsDisposed
   ||split.Orientation!=Orientation.Horizontal||split.Panel1Collapsed||split.Panel2Collapsed)return;
  fittingPrepared=true;
  try
  {
   // The title label is taken to be the first Label in the container.
   int title=prepared.Controls.OfType<Label>().First().Height;
   // Keep small images unscaled; larger ones are fitted to the pane width.
   double scale=image.Width<=320&&image.Height<=200?1:Math.Min(1,(double)Math.Max(1,prepared.ClientSize.Width)/image.Width);
   // For example, a 640x400 image in a pane with a client width of 320 is scaled by .5. The
   // preferred height is then 200, plus the title height, plus the border thickness.
   int preferred=(int)Math.Round(image.Height*scale)+title+prepared.Height-prepared.ClientSize.Height;
   int total=split.ClientSize.Height-split.SplitterWidth;
   int minimum=split.Panel1MinSize,maximum=total-split.Panel2MinSize;
   // When Prepared is the lower panel, the distance is measured from the bottom.
   if(maximum>=minimum)split.SplitterDistance=Math.Clamp(ReferenceEquals(splitPanel,split.Panel1)?preferred:total-preferred,minimum,maximum);
   split.PerformLayout();splitPanel.PerformLayout();prepared.PerformLayout();
  }
  finally{fittingPrepared=false;}
 }
 /// <summary>
 /// A branch stays visible while either child has something to show.
 /// </summary>
 bool Available(LayoutNode node)=>node switch{Leaf leaf=>leaf.Pane!=PreviewPane.Prepared||preparedAvailable,Branch branch=>Available(branch.First)||Available(branch.Second),_=>false};
 void ApplyVisibility(LayoutNode node)
 {
  if(node is not Branch branch)return;SplitContainer split=splits[branch];
  split.Panel1Collapsed=!Available(branch.First);split.Panel2Collapsed=!Available(branch.Second);
  ApplyVisibility(branch.First);ApplyVisibility(branch.Second);
 }
 /// <summary>
 /// The marker may be detached from any parent when the control is disposed, so it is disposed here
 /// explicitly.
 /// </summary>
 protected override void Dispose(bool disposing){if(disposing){ClearDrop();dropMarker.Dispose();hints.Dispose();menu.Dispose();}base.Dispose(disposing);}
}
