using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Xml.Schema;   // XmlSchemaSet   
using System.Xml.Xsl;   // XslCompiledTransform, XsltArgumentList
using System.Runtime.InteropServices;  // Guid   
using System.Diagnostics;  // Trace   
using System.Windows.Forms;   
using System.Collections;
using System.CodeDom.Compiler;
using System.Globalization;
using System.Resources;  // ResourceManager   
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio;
using Microsoft.XmlEditor;
using Quavetia.Shared;

namespace Quavetia.Language
{
  /// <summary>
  /// This is the authoring sink for Outlining regions
  /// </summary>
  public class OutliningSink: AuthoringSink
  {
    List<TextSpan> regions = new List<TextSpan>();
    private QuavetiaLanguageService langSvc;
    private Source src;
    private XmlDocument doc;
    const string ElemOutlineDefinition = "outline-definition";
    const string AttrCollapse = "collapse";

    /// <summary>
    /// Copies reason, line and column from the editor's sink so that the base parsing logic treats
    /// this sink as that request's sink.
    /// </summary>
    public OutliningSink(QuavetiaLanguageService langSvc, AuthoringSink sink, Source src, int maxErrors) : base(sink.Reason, sink.Line, sink.Column, maxErrors)
    {
      this.langSvc = langSvc;
      this.src = src;
    }

    /// <summary>
    /// Only walks the iterator to its end; any work happens as a side effect of moving through the
    /// nodes.
    /// </summary>
    public void Watch(String msg, System.Xml.XPath.XPathNodeIterator nodes)
    {
      while (nodes.MoveNext())
      {
      }
    }

    /// <summary>
    /// Node line numbers and positions are 1-based while the editor document is 0-based, so both
    /// are reduced by one before the search.
    /// </summary>
    public void AddError(System.Xml.XPath.XPathNavigator node, string message, ErrorSeverity sev, ErrorPart part)
    {
      if (node is System.Xml.IXmlLineInfo && doc != null)
      {
        NodeFinder nf = doc.SearchForNodeAtPosition(((System.Xml.IXmlLineInfo) node).LineNumber-1,
          ((System.Xml.IXmlLineInfo) node).LinePosition-1);
        if (nf != null && nf.XmlNode != null)
        {
          XmlNode tag = nf.XmlNode;
          XmlStartTag stag = tag as XmlStartTag;
          // An error on an attribute points at its start tag; it moves to the attribute if there
          // is one, otherwise to the element.
          if (stag != null)  // if this is a tag for error on attribute
            tag = stag.Attribute != null ? (XmlNode)stag.Attribute : stag.Element;
          // get the source context in the most specific way possible
          SourceContext span = part == ErrorPart.Name && tag.Name != null ? tag.Name.SourceContext :
            part == ErrorPart.Value && tag.Value != null ? tag.Value.SourceContext : tag.SourceContext;
          Microsoft.VisualStudio.Package.Severity severity = sev == ErrorSeverity.Error ? Microsoft.VisualStudio.Package.Severity.Error : Microsoft.VisualStudio.Package.Severity.Warning;
          AddError(node.BaseURI, message, span.GetTextSpan(), severity, TaskCategory.BuildCompile);
        }
      }
    }

    public override void AddError(string path, string message, TextSpan context, Microsoft.VisualStudio.Package.Severity sev, TaskCategory category)
    {
      // The given severity is ignored and everything is reported as an error, because warnings do
      // not show up in the list.
      base.AddError(path, message, context, Microsoft.VisualStudio.Package.Severity.Error, category);  // we should always report errors, because warnings are not being reported at all
    }

    /// <summary>
    /// Regions are only collected here; ProcessOutlineRegions later turns them into editor regions.
    /// </summary>
    public override void AddHiddenRegion(TextSpan ctx)
    {
      regions.Add(ctx);
    }

    public override void AddHiddenRegion(TextSpan ctx, string banner)
    {
      regions.Add(ctx);
    }

    public void ProcessOutlineRegions(XmlDocument doc, bool collapseToDefs)
    {
      this.doc = doc;
      // The document is stored before the null checks so that AddError uses the latest document,
      // or null, even when outlining is skipped.
      if (doc == null || src == null)
        return;

      // get existing regions from the source, so we know what to update
      IVsHiddenTextSession session = src.GetHiddenTextSession();
      IVsEnumHiddenRegions enumRegions;
      TextSpan[] span = new TextSpan[] { src.GetDocumentSpan() };
      // Only regions created by a client are enumerated, so regions made elsewhere are not updated
      // or invalidated by this code.
      session.EnumHiddenRegions((uint)(FIND_HIDDEN_REGION_FLAGS.FHR_BY_CLIENT_DATA), IntPtr.Zero, span, out enumRegions);
      uint countRegions = 0;
      if (enumRegions != null)
        enumRegions.GetCount(out countRegions);
      IVsHiddenRegion[] existingRegions = new IVsHiddenRegion[countRegions];
      if (enumRegions != null)
        enumRegions.Next(countRegions, existingRegions, out countRegions);
      
      // process new regions and update/add them
      List<int> updatedRegions = new List<int>();
      // Takes a copy, so that AddHiddenRegion calls during the loop don't change the list while it
      // is being walked.
      foreach (TextSpan rgn in regions.ToArray()) {
        TextSpan span2 = new TextSpan();
        span2.iStartLine = rgn.iStartLine;
        span2.iStartIndex = rgn.iStartIndex;
        span2.iEndLine = span2.iStartLine;
        span2.iEndIndex = span2.iStartIndex + 1;
        // Reads one character at the start of the region to see whether it opens a tag.
        string ctx = src.GetText(span2); // get context of the first character to see if it's a tag

        // Moves the search position one character into the tag name when the region starts at "<",
        // and one back otherwise, so the search lands inside the element.
        int delta = ctx != null && ctx.StartsWith("<") ? 1 : -1;
        NodeFinder nf = doc.SearchForNodeAtPosition(rgn.iStartLine, rgn.iStartIndex + delta);
        XmlNode curr = nf == null ? null : nf.XmlNode;
        XmlElement element = curr is XmlStartTag ? ((XmlStartTag) curr).Element : curr as XmlElement;

        // Elements with no children get no region, because the region starts at the first child.
        if (element != null && element.Children != null && element.Children.Length > 0)
        {
          SourceContext start = element.Children[0].SourceContext;
          NewHiddenRegion hiddenRegion = new NewHiddenRegion()
          {
            dwBehavior = (uint)(HIDDEN_REGION_BEHAVIOR.hrbClientControlled),
            dwState = (uint)(IsCollapseDefinition(element) && (!src.CompletedFirstParse || collapseToDefs) ?
                        HIDDEN_REGION_STATE.hrsDefault : HIDDEN_REGION_STATE.hrsExpanded),
            pszBanner = "...",
            iType = (int)(HIDDEN_REGION_TYPE.hrtCollapsible),
            tsHiddenText = new Microsoft.VisualStudio.TextManager.Interop.TextSpan()
            {
              iStartLine = start.StartLine,
              iStartIndex = start.StartColumn,
              iEndLine = rgn.iEndLine,
              iEndIndex = rgn.iEndIndex
            }
          };

          // Existing regions are matched on start position only, so a region whose end moved is
          // kept and reused.
          int idx = FindExistingRegion(existingRegions, hiddenRegion);
          if (idx < 0)
          {
            AddHiddenRegion(hiddenRegion);
          }
          else
          {
            // State changes to an existing region are applied only for collapse to definitions,
            // and they run on the UI thread through ThreadHelper.
            Action updateState = () => { existingRegions[idx].SetState(hiddenRegion.dwState, 0); };
            updatedRegions.Add(idx);
            if (collapseToDefs)
              ThreadHelper.Generic.Invoke(updateState);
          }
        }
      }

      // invalidate all existing regions that don't have a corresponding new region
      for (int i = 0; i < countRegions; i++)
      {
        // A region is invalidated when no new region matched it, which removes collapsed blocks
        // that no longer exist.
        if (!updatedRegions.Contains(i) && existingRegions[i] != null)
        {
          existingRegions[i].Invalidate((uint)(CHANGE_HIDDEN_REGION_FLAGS.chrNonUndoable));
        }
      }
    }

    private bool IsCollapseDefinition(XmlNode n)
    {
      return XmlEditorHelper.HasAnnotationFlag(n, ElemOutlineDefinition, AttrCollapse);
    }
    private int FindExistingRegion(IVsHiddenRegion[] exReg, NewHiddenRegion reg)
    {
      for (int i = 0; i < exReg.Length; i++)
      {
        if (exReg[i] != null)
        {
          Microsoft.VisualStudio.TextManager.Interop.TextSpan[] span = new Microsoft.VisualStudio.TextManager.Interop.TextSpan[1];
          exReg[i].GetSpan(span);
          if (span[0].iStartLine == reg.tsHiddenText.iStartLine && span[0].iStartIndex == reg.tsHiddenText.iStartIndex)
          {
            return i;
          }
        }
      }
      return -1;
    }

  }

  // ---------------------------------------------------------------------------------------------   

  /// <summary>
  /// QuavetiaLanguageService class.
  /// This is the class which provides most of the language
  /// specific services.
  /// </summary>
  [Guid(Const.GuidQuavetiaLanguageString)]
  [ComVisible(true)]
  public class QuavetiaLanguageService : XmlLanguageService, IVsOutliningCapableLanguage, IQuavetiaLanguage
  {
    // path to the XSLTs used by the language
    const string XslHome = @"%XomegaHome%\Xsl\";
    private OutliningSink currSink;
    private bool collapseToDefs = false;
    private XmlDocument currDoc;
    internal Dictionary<Guid, ProjectModelManager> projectModels = new Dictionary<Guid, ProjectModelManager>();
    private XslCompiledTransform xslIntellisense;
    private XslCompiledTransform xslValidation;
    private XslCompiledTransform xslSymbolBrowsing;
    private DateTime xslIntellisenseLoadTime;
    private DateTime xslValidationLoadTime;
    private DateTime xslSymbolBrowsingLoadTime;
    private DateTime schemasLoadTime;
    internal SolutionListener solutionListener;
    private ImageList imageList;
    private string[] schemaPaths;
    public XmlSchemaSet schemaSet;

    /// <summary>
    /// Constructor
    /// </summary>
    public QuavetiaLanguageService()
    {
      this.solutionListener = new SolutionListener(this);
    }

    /// <summary>
    /// Name of the language. This will show up in the Tools->Options
    /// dialog in the editor section.
    /// </summary>
    public override string Name
    {
      get {   
        return "Quavetia";   
      }
    }

    public override ImageList GetImageList()
    {
      ImageList imageList = base.GetImageList();
      var resourceSet = Quavetia.Language.Res.ResourceManager.GetResourceSet(CultureInfo.CurrentCulture, true, true);
      foreach (System.Collections.DictionaryEntry resource in resourceSet)
      {
        Image bitmap = resource.Value as Image;
        String name = "" + resource.Key;
        if (bitmap != null)
          imageList.Images.Add(name, bitmap);
        Icon icon = resource.Value as Icon;
        if (icon != null)
          imageList.Images.Add(name, icon.ToBitmap());
      }
      return imageList;
    }

    /// <summary>
    /// Returns the current XmlDocument, which should be build during the latest parsing
    /// </summary>
    public XmlDocument CurrentXmlDocument
    {
      get { return currDoc; }
    }

    public ImageList ImageList
    {
      get
      {
        // The image list is built on first use only, and the resource images are added once.
        return this.imageList == null ? (this.imageList = GetImageList()) : this.imageList;
      }
    }

    public int GetImageIndex(string key)
    {
      return ImageList.Images.IndexOfKey(key);
    }

    public XslCompiledTransform GetIntellisenseXsl()
    {
      String xslFile = System.Environment.ExpandEnvironmentVariables(XslHome + "intellisense.xsl");
      // Reloads the stylesheet when it changed on disk after the last load, so edits to it take
      // effect without restarting.
      if (xslIntellisense == null || xslIntellisenseLoadTime < File.GetLastWriteTime(xslFile)) {
        xslIntellisense = new XslCompiledTransform();
        xslIntellisense.Load(xslFile, XsltSettings.TrustedXslt, new XslResolver());
        xslIntellisenseLoadTime = DateTime.Now;
      }
      return xslIntellisense;
    }

    public XslCompiledTransform GetSymbolBrowsingXsl() {
      String xslFile = System.Environment.ExpandEnvironmentVariables(XslHome + "symbol_browsing.xsl");
      if (xslSymbolBrowsing == null || xslSymbolBrowsingLoadTime < File.GetLastWriteTime(xslFile)) {
        xslSymbolBrowsing = new XslCompiledTransform();
        xslSymbolBrowsing.Load(xslFile, XsltSettings.TrustedXslt, new XslResolver());
        xslSymbolBrowsingLoadTime = DateTime.Now;
      }
      return xslSymbolBrowsing;
    }

    public XmlSchemaSet GetSchemaSet() {
      // Before any project has been registered there are no paths, so the cached set, possibly
      // null, is returned.
      if (schemaPaths == null) {
        return schemaSet;
      }
      foreach (String schema in schemaPaths) { 
        // If any schema file is newer than the last load, all the schemas are rebuilt once.
        if (schemaSet == null || schemasLoadTime < File.GetLastWriteTime(schema)) {
          schemaSet = XmlSchemaInfoProvider.BuildSchemaSet(schemaPaths, (sch, e) => { if (e != null) OutputString(String.Format("Cannot read schema {0}: {1}", sch, e.Message)); }, null);
          schemasLoadTime = DateTime.Now;
          break;
        }
      }
      return schemaSet;
    }

    public void OnXslMessage(Object sender, XsltMessageEncounteredEventArgs e) {
      OutputString(e.Message);    
    }

    public void OutputString(String message) {
      IVsOutputWindowPane owPane = this.GetVsService<Microsoft.XmlEditor.Package>()?.GetOutputWindow();
      if (owPane != null) owPane.OutputStringThreadSafe("\n" + message);
    }

    /// <summary>
    /// Updates the outlining regions of the current sink for the given document
    /// and returns the authoring scope built by the base service.
    /// </summary>
    public override Microsoft.VisualStudio.Package.AuthoringScope GetAuthoringScope(XmlDocument doc)
    {
      // The parsed document is kept in currDoc, for the scope of this parse and for validation
      // later in ParseSource.
      currDoc = doc;
      // first update the regions if sink was set
      if (currSink != null) {
        try {
          this.currSink.ProcessOutlineRegions(doc, collapseToDefs);
        } catch (Exception e) {
          OutputString(e.ToString());
        }
        // The collapse to definitions request is used up by a single parse.
        collapseToDefs = false;
      }

      return base.GetAuthoringScope(doc) as Microsoft.XmlEditor.AuthoringScope;
    }    

    /// <summary>
    /// Parse the current source
    /// This method can be called as a result of a background parse (via idle time
    /// processing) or in response to an explicit request to parse (via ParseSource
    /// or GetAuthoringScope).
    /// The resultant data can be used to decorate source code, add error markers to
    /// the task list, update the class view and provide intellisense data.
    /// The reason code in the ParseRequest indicates why the source is being parsed
    /// and this can be used to throttle certain work such as providing intellisense
    /// data in the background.
    /// </summary>
    public override Microsoft.VisualStudio.Package.AuthoringScope ParseSource(ParseRequest req)
    {
      // Checks the licence on every parse; an unlicensed session gets an empty scope with no
      // outlining or validation.
      QuavetiaLicense license = QuavetiaLicense.GetCurrentLicense(IntPtr.Zero);
      if (!license.IsFeatureEnabled("language")) {
        return new QuavetiaScope(null, null, null, this);
      }

      Source src = base.GetSource(req.View);
      if (src == null || src.IsClosed) { // accomodating a bug in CM: it doesn't provide other Source properties
        return base.ParseSource(req);    // as CM.OnTimerCallback doesn't check if Source is closed
      }

      // Only a full check parse gets the outlining sink; other reasons clear it, which also skips
      // validation below.
      if (req.Reason == ParseReason.Check) {
        LanguagePreferences prefs = GetLanguagePreferences();
        // Falls back to 100 messages when there are no preferences, matching MaxErrorMessages in
        // the registration.
        this.currSink = new OutliningSink(this, req.Sink, src, prefs == null ? 100 : prefs.MaxErrorMessages);
        req.Sink = this.currSink;
        Trace.WriteLine("Parsing request by QuavetiaLanguageService");
      } else {
        this.currSink = null;
      }

      Microsoft.VisualStudio.Package.AuthoringScope scope = base.ParseSource(req);  // this will call GetAuthoringScope, which will process outline regions

      // validate document and report errors
      ProjectModelManager mgr = GetModelManager(src);
      bool isValidFile = mgr != null && mgr.IsFileValid(req.FileName);
      // Validation needs currSink, because the stylesheet reports its errors through its AddError.
      if (isValidFile && this.currSink != null) {  // only do validation if it's a valid model and this is a completed sink
        Validate(mgr.GetModel(), req.FileName);
      }

      return new QuavetiaScope(scope, mgr, currDoc, this);
    }

    public ProjectModelManager GetModelManager(Source src)
    {
      String path = src.GetFilePath();
      if (string.IsNullOrEmpty(path)) return null;
      RunningDocumentTable rdt = new RunningDocumentTable(this.Site);
      var hierarchy = rdt.GetHierarchyItem(path);
      var solution = GetSolution();
      Guid projGuid = Guid.Empty;
      if (hierarchy != null && solution != null)
        solution.GetGuidOfProject(hierarchy, out projGuid);

      ProjectModelManager mgr = null;
      if (projGuid != Guid.Empty) {
        if (projectModels.ContainsKey(projGuid))
          mgr = projectModels[projGuid];
        else
          mgr = new ProjectModelManager(this, hierarchy, projGuid);
      }
      return mgr;
    }
    public IVsSolution GetSolution()
    {
      return GetService(typeof(SVsSolution)) as IVsSolution;
    }

    public void RegisterProject(IVsHierarchy project, Guid projGuid, String schemasPath) {
      string[] paths = FileFinder.Search(schemasPath);
      // Other schema files than those of the current set make it be built again on its next use.
      if (!((IStructuralEquatable)paths).Equals(schemaPaths, StructuralComparisons.StructuralEqualityComparer))
        schemaSet = null;
      this.schemaPaths = paths;
      if (!projectModels.ContainsKey(projGuid))
        new ProjectModelManager(this, project, projGuid);
    }

    public void UnRegisterProject(Guid projGuid)
    {
      ProjectModelManager mgr;
      if (projectModels.TryGetValue(projGuid, out mgr))
      {
        mgr.Dispose();
        projectModels.Remove(projGuid);
      }
    }

    private void Validate(ProjectModel model, string file) {
      try {
        // Compares load times to learn whether GetSchemaSet rebuilt the set, and only then hands
        // the new set to the model.
        DateTime schemasBefore = this.schemasLoadTime;
        XmlSchemaSet schemaSet = GetSchemaSet();
        if (schemasLoadTime > schemasBefore) {
          model.SetSchemaSet(schemaSet);
        }
        XsltArgumentList parms = new XsltArgumentList();
        parms.XsltMessageEncountered += new XsltMessageEncounteredEventHandler(this.OnXslMessage);
        parms.AddParam("file", "", new Uri(file).AbsoluteUri);
        // Stylesheet extension objects: the error sink adds to the current parse's errors, and the
        // schema provider answers schema questions about the model.
        parms.AddExtensionObject(Const.UrnQuavetiaNetSink, new ErrorSink(currSink.AddError));
        parms.AddExtensionObject(Const.UrnQuavetiaNetSchema, new XmlSchemaInfoProvider(model.GetXmlDocument()));

        String xslFile = Environment.ExpandEnvironmentVariables(XslHome + "validation.xsl");
        if (xslValidation == null || xslValidationLoadTime < File.GetLastWriteTime(xslFile)) {
          xslValidation = new XslCompiledTransform();
          xslValidation.Load(xslFile, XsltSettings.TrustedXslt, new XslResolver());
          xslValidationLoadTime = DateTime.Now;
        }
        // Output is thrown away; only messages and errors reported through the extension objects
        // matter.
        xslValidation.Transform(model, parms, new StringWriter());
      } catch (Exception e) {
        OutputString(e.ToString());
      }
    }

    // override OnParse to avoid duplicate errors reported in the error list
    public override void OnParseComplete(ParseRequest req)
    {
      // get the task collection that this parser populates
      Source csrc = base.GetSource(req.View);
      TaskProvider.TaskCollection tasks = csrc.GetTaskProvider().Tasks;

      List<TaskListItem> tasksCopy = new List<TaskListItem>();

      // The collection can't be changed while it is being enumerated, so replacements go into a
      // copy that is swapped in after the loop.
      foreach (TaskListItem t in tasks)
      {
        DocumentTask tsk = t as DocumentTask;
        if (tsk != null) // This is a task we want to process. Replace it with our own.  
        {
          int markertype = 0;
          if (tsk.TextLineMarker != null)
            tsk.TextLineMarker.GetType(out markertype);
          // Replaces each document task with one whose navigation uses the XML editor helper; the
          // other fields are copied one by one.
          DocumentTask newTask = new XomDocumentTask(tsk.Site, csrc.GetTextLines(),
            (MARKERTYPE)markertype, tsk.Span, tsk.Document);
          newTask.Text = tsk.Text;
          newTask.ErrorCategory = tsk.ErrorCategory;
          newTask.Priority = tsk.Priority;
          newTask.CanDelete = tsk.CanDelete;
          newTask.HelpKeyword = tsk.HelpKeyword;
          newTask.ImageIndex = tsk.ImageIndex;

          tasksCopy.Add(newTask);
        }
        else // not a task we want to process. Just put it back in the list.  
          tasksCopy.Add(t);
      }

      // Now that we are done iterating the collection, we can modify it. Clear the collection.  
      tasks.Clear();
      // Put our built list of tasks in its place.  
      foreach (TaskListItem t in tasksCopy)
      {
        tasks.Add(t);
      }

      base.OnParseComplete(req);
    }

    /// <summary>
    /// Collapse all outlining regions to defintions
    /// </summary>
    public int CollapseToDefinitions(IVsTextLines pTextLines, IVsOutliningSession pSession)
    {
      Source src = base.GetSource(pTextLines);
      collapseToDefs = true;
      // Starts a parse so the flag takes effect, unless a parse is already running, which will
      // pick it up.
      if (src != null && !this.IsParsing)
        src.BeginParse();	
      return 0;
    }

    public override ViewFilter CreateViewFilter(CodeWindowManager mgr, IVsTextView newView)
    {
      return new QuavetiaViewFilter(mgr, newView);
    }
  }

  /// <summary>   
  /// Instances of this class replace the document tasks in QuavetiaLanguageService.OnParseComplete()   
  /// </summary>   
  public class XomDocumentTask : DocumentTask
  {
    public XomDocumentTask(System.IServiceProvider site, IVsTextLines buffer, MARKERTYPE markerType, TextSpan span, string fileName)   
    : base(site, buffer, markerType, span, fileName)   
    {   
    }   
    protected override void OnNavigate(EventArgs e)   
    {
      XmlEditorHelper.NavigateTo(this.Site, this.Document, this.Span);
    }
  }
}
