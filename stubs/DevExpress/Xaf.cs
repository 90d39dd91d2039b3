// Stand-in for DevExpress XAF (not served by any registry here): modules, the application's setup,
// object spaces over XPO, controllers with their actions, views, types info, validation and
// appearance rules. The window itself is the console of WinApplication (XafWin.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.DC;
using DevExpress.ExpressApp.Templates;
using DevExpress.ExpressApp.Updating;
using DevExpress.ExpressApp.Xpo;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using DevExpress.Xpo.Metadata;

namespace DevExpress.ExpressApp {
    public class ModuleBase : Component {
        public List<Type> AdditionalExportedTypes { get; } = new List<Type>();
        public List<Type> RequiredModuleTypes { get; } = new List<Type>();
        public XafApplication Application { get; private set; }
        public virtual void Setup(XafApplication application) { Application = application; }
        public virtual void CustomizeTypesInfo(ITypesInfo typesInfo) { }
        public virtual IEnumerable<ModuleUpdater> GetModuleUpdaters(IObjectSpace objectSpace, Version versionFromDB) => new ModuleUpdater[0];
    }
    public class CreateCustomObjectSpaceProviderEventArgs : EventArgs {
        public XPObjectSpaceProvider ObjectSpaceProvider { get; set; }
    }
    public class CustomCheckCompatibilityEventArgs : EventArgs {
        public XPObjectSpaceProvider ObjectSpaceProvider { get; set; }
    }
    public static class XafTypesInfo {
        public static TypesInfo Instance { get; internal set; } = new TypesInfo();
    }

    public abstract class XafApplication {
        List<Type> controllerTypes;
        public List<ModuleBase> Modules { get; } = new List<ModuleBase>();
        /// <summary>
        /// Each new application here replaces XafTypesInfo.Instance with a fresh TypesInfo, so
        /// Validator reads the rules of the last application built. In XAF, the application's
        /// TypesInfo is the one shared XafTypesInfo.Instance, filled from the classes' declared
        /// attributes.
        /// </summary>
        public TypesInfo TypesInfo { get; } = XafTypesInfo.Instance = new TypesInfo();
        public XPObjectSpaceProvider ObjectSpaceProvider { get; private set; }
        public ShowViewStrategy ShowViewStrategy { get; }
        public TextWriter Out { get; set; } = Console.Out;
        public event EventHandler<CreateCustomObjectSpaceProviderEventArgs> CreateCustomObjectSpaceProvider;
        public event EventHandler<CustomCheckCompatibilityEventArgs> CustomCheckCompatibility;
        protected XafApplication() { ShowViewStrategy = new ShowViewStrategy(this); }

        /// <summary>
        /// Adds the required modules, sets them up, customizes the types info, makes the object space
        /// provider, checks compatibility, updates the schema of the exported classes and runs the updaters.
        /// </summary>
        public void Setup() {
            for (int i = 0; i < Modules.Count; i++)
                foreach (Type type in Modules[i].RequiredModuleTypes.Where(t => Modules.All(m => m.GetType() != t)))
                    Modules.Add((ModuleBase)Activator.CreateInstance(type));
            Modules.ForEach(m => m.Setup(this));
            Modules.ForEach(m => m.CustomizeTypesInfo(TypesInfo));
            var providerArgs = new CreateCustomObjectSpaceProviderEventArgs();
            CreateCustomObjectSpaceProvider?.Invoke(this, providerArgs);
            ObjectSpaceProvider = providerArgs.ObjectSpaceProvider;
            CustomCheckCompatibility?.Invoke(this, new CustomCheckCompatibilityEventArgs { ObjectSpaceProvider = ObjectSpaceProvider });
            // Only the persistent classes among the modules' AdditionalExportedTypes get tables
            // here. XAF also exports the business classes declared in each module's assembly.
            ObjectSpaceProvider.UpdateSchema(Modules.SelectMany(m => m.AdditionalExportedTypes));
            IObjectSpace objectSpace = CreateObjectSpace();
            // Every updater here sees database version 0.0 and runs on each start, and both of its
            // steps run after the schema update above. XAF passes the version stored in the
            // database and calls UpdateDatabaseBeforeUpdateSchema before the schema is updated.
            var updaters = Modules.SelectMany(m => m.GetModuleUpdaters(objectSpace, new Version(0, 0))).ToList();
            updaters.ForEach(u => u.UpdateDatabaseBeforeUpdateSchema());
            updaters.ForEach(u => u.UpdateDatabaseAfterUpdateSchema());
            controllerTypes = Modules.Select(m => m.GetType().Assembly).Distinct().Where(a => a != typeof(XafApplication).Assembly)
                .SelectMany(a => a.GetTypes()).Where(t => typeof(Controller).IsAssignableFrom(t) && !t.IsAbstract && !t.ContainsGenericParameters).ToList();
        }
        public IObjectSpace CreateObjectSpace() => ObjectSpaceProvider.CreateObjectSpace();
        public DetailView CreateDetailView(IObjectSpace objectSpace, object obj) => new DetailView(objectSpace, obj);
        /// <summary>A frame with a new instance of every module controller, and the given ones, activated for the view.</summary>
        internal Frame CreateFrame(bool isMain, View view, IEnumerable<Controller> controllers) {
            var frame = new Frame { Application = this, IsMain = isMain };
            foreach (Controller controller in controllerTypes.Select(t => (Controller)Activator.CreateInstance(t)).Concat(controllers)) {
                controller.Frame = frame;
                controller.Actions.ForEach(a => a.Controller = controller);
                frame.Controllers.Add(controller);
            }
            frame.SetView(view);
            return frame;
        }
        protected internal abstract void ShowDialog(Frame frame);
    }

    public class Frame {
        public XafApplication Application { get; internal set; }
        public bool IsMain { get; internal set; }
        public View View { get; private set; }
        public List<Controller> Controllers { get; } = new List<Controller>();
        public T GetController<T>() where T : Controller => Controllers.OfType<T>().FirstOrDefault();
        internal void SetView(View view) {
            foreach (Controller controller in Controllers.Where(c => c.Active && c is ViewController)) controller.SetActive(false);
            View = view;
            foreach (Controller controller in Controllers.Where(c => !c.Active && c.Fits(this))) controller.SetActive(true);
        }
    }

    public enum WindowType { Any, Main, Child }
    public abstract class Controller : Component {
        public List<ActionBase> Actions { get; } = new List<ActionBase>();
        public Frame Frame { get; internal set; }
        public XafApplication Application => Frame.Application;
        public bool Active { get; private set; }
        protected virtual void OnActivated() { }
        protected virtual void OnDeactivated() { }
        internal virtual bool Fits(Frame frame) => true;
        internal virtual void SetActive(bool active) {
            Active = active;
            if (active) OnActivated(); else OnDeactivated();
        }
    }
    public class WindowController : Controller {
        public WindowType TargetWindowType { get; set; }
        internal override bool Fits(Frame frame) => TargetWindowType == WindowType.Any || (TargetWindowType == WindowType.Main) == frame.IsMain;
    }
    public class ViewController : Controller {
        public Type TargetObjectType { get; set; }
        public View View => Frame.View;
        protected virtual void OnViewControlsCreated() { }
        internal override bool Fits(Frame frame) => frame.View != null && (TargetObjectType == null || TargetObjectType.IsAssignableFrom(frame.View.ObjectType));
        internal override void SetActive(bool active) {
            base.SetActive(active);
            if (active) OnViewControlsCreated();
        }
    }
    public class ObjectViewController<TView, TObject> : ViewController where TView : View {
        public ObjectViewController() { TargetObjectType = typeof(TObject); }
        public new TView View => (TView)base.View;
        internal override bool Fits(Frame frame) => frame.View is TView && base.Fits(frame);
    }

    public abstract class View {
        public IObjectSpace ObjectSpace { get; }
        public Type ObjectType { get; }
        public object CurrentObject { get; set; }
        protected View(IObjectSpace objectSpace, Type objectType) {
            ObjectSpace = objectSpace;
            ObjectType = objectType;
        }
    }
    public class DetailView : View {
        public DetailView(IObjectSpace objectSpace, object obj) : base(objectSpace, obj.GetType()) { CurrentObject = obj; }
    }
    public class ListView : View {
        public CollectionSource CollectionSource { get; } = new CollectionSource();
        public ListView(IObjectSpace objectSpace, Type objectType) : base(objectSpace, objectType) { }
        /// <summary>The rows: the objects of the type that fit every named criterion.</summary>
        public List<object> Objects => ObjectSpace.CreateCollection(ObjectType).Cast<object>().Where(o => CollectionSource.Criteria.Values.All(c => c.Fit(o))).ToList();
    }
    public class CollectionSource {
        public CriteriaDictionary Criteria { get; } = new CriteriaDictionary();
    }
    public class CriteriaDictionary : Dictionary<string, CriteriaOperator> {
        public new void Add(string key, CriteriaOperator value) => this[key] = value;
    }

    public enum TargetWindow { Default, NewWindow, NewModalWindow }
    public class ShowViewParameters {
        public View CreatedView { get; set; }
        public List<Controller> Controllers { get; } = new List<Controller>();
        public TargetWindow TargetWindow { get; set; }
    }
    public enum InformationType { Info, Success, Warning, Error }
    public enum InformationPosition { Top, Bottom }
    public enum WinMessageType { Alert, Toast, Flyout }
    public class MessageOptions {
        public int Duration { get; set; }
        public string Message { get; set; }
        public InformationType Type { get; set; }
        public WebMessageOptions Web { get; } = new WebMessageOptions();
        public WinMessageOptions Win { get; } = new WinMessageOptions();
    }
    public class WebMessageOptions {
        public InformationPosition Position { get; set; }
    }
    public class WinMessageOptions {
        public string Caption { get; set; }
        public WinMessageType Type { get; set; }
    }
    public class ShowViewStrategy {
        readonly XafApplication application;
        internal ShowViewStrategy(XafApplication application) { this.application = application; }
        /// <summary>
        /// This stub only writes one line to Out and ignores Duration, the Web options and
        /// Win.Type. XAF shows the message in the window as an alert, toast or flyout.
        /// </summary>
        public void ShowMessage(MessageOptions options) => application.Out.WriteLine($"{options.Type} {options.Win.Caption}: {options.Message}");
        /// <summary>Shows the created view as a modal dialog with the given controllers.</summary>
        public void ShowView(ShowViewParameters parameters) {
            // TargetWindow is ignored here, and every created view opens as a modal dialog,
            // whereas XAF shows a Default target in the current window. Without a CreatedView,
            // nothing is shown.
            if (parameters.CreatedView != null) application.ShowDialog(application.CreateFrame(false, parameters.CreatedView, parameters.Controllers));
        }
    }

    public interface IObjectSpace : IDisposable {
        T CreateObject<T>();
        T FindObject<T>(CriteriaOperator criteria);
        int GetObjectsCount(Type objectType, CriteriaOperator criteria);
        IList CreateCollection(Type objectType);
        void CommitChanges();
        bool IsModified { get; }
    }
}

namespace DevExpress.ExpressApp.DC {
    public interface IMemberInfo { void AddAttribute(Attribute attribute); }
    public interface ITypeInfo : IMemberInfo { IMemberInfo FindMember(string name); }
    public interface ITypesInfo { ITypeInfo FindTypeInfo(Type type); }
    /// <summary>Keeps the attributes added to types and their members.</summary>
    public class TypesInfo : ITypesInfo {
        public Dictionary<Type, TypeInfo> Types { get; } = new Dictionary<Type, TypeInfo>();
        public ITypeInfo FindTypeInfo(Type type) {
            if (!Types.TryGetValue(type, out TypeInfo info)) Types[type] = info = new TypeInfo();
            return info;
        }
        /// <summary>The attributes added to a type or to one of its members, its base types' included.</summary>
        public IEnumerable<T> FindAttributes<T>(Type type, string member = null) {
            for (; type != null; type = type.BaseType)
                if (Types.TryGetValue(type, out TypeInfo info) && (member == null ? info : info.Members.GetValueOrDefault(member)) is TypeInfo found)
                    foreach (T attribute in found.Attributes.OfType<T>()) yield return attribute;
        }
    }
    /// <summary>A type's or a member's added attributes.</summary>
    public class TypeInfo : ITypeInfo {
        public List<Attribute> Attributes { get; } = new List<Attribute>();
        public Dictionary<string, TypeInfo> Members { get; } = new Dictionary<string, TypeInfo>();
        public void AddAttribute(Attribute attribute) => Attributes.Add(attribute);
        public IMemberInfo FindMember(string name) {
            if (!Members.TryGetValue(name, out TypeInfo info)) Members[name] = info = new TypeInfo();
            return info;
        }
    }
}

namespace DevExpress.ExpressApp.Xpo {
    public interface IXpoDataStoreProvider { IDataStore CreateWorkingStore(); }
    public class XPObjectSpaceProvider {
        readonly IXpoDataStoreProvider dataStoreProvider;
        public XPDictionary XPDictionary { get; } = new XPDictionary();
        public XPObjectSpaceProvider(IXpoDataStoreProvider dataStoreProvider) { this.dataStoreProvider = dataStoreProvider; }
        /// <summary>
        /// Each object space here wraps a plain Session over the store the provider gives. XAF's
        /// XPObjectSpace works over a UnitOfWork, which holds its changes apart until they are
        /// committed.
        /// </summary>
        public IObjectSpace CreateObjectSpace() => new XPObjectSpace(new Session(dataStoreProvider.CreateWorkingStore(), XPDictionary));
        public void UpdateSchema(IEnumerable<Type> types) {
            dataStoreProvider.CreateWorkingStore().UpdateSchema(false, types.Distinct().Select(XPDictionary.GetClassInfo).Where(c => c.IsPersistent).Select(c => c.Table).ToArray());
        }
    }
    /// <summary>An object space over one Session, which sees what other object spaces committed.</summary>
    public class XPObjectSpace : IObjectSpace {
        public Session Session { get; }
        public XPObjectSpace(Session session) { Session = session; }
        public T CreateObject<T>() => (T)Activator.CreateInstance(typeof(T), Session);
        public T FindObject<T>(CriteriaOperator criteria) => Session.FindObject<T>(criteria);
        public int GetObjectsCount(Type objectType, CriteriaOperator criteria) => Session.GetObjects(objectType, criteria).Count;
        public IList CreateCollection(Type objectType) => Session.GetObjects(objectType, null);
        public void CommitChanges() => Session.CommitChanges();
        public bool IsModified => Session.IsModified;
        /// <summary>The session holds no connection, so there is nothing to release.</summary>
        public void Dispose() { }
    }
}

namespace DevExpress.ExpressApp.Updating {
    public class ModuleUpdater {
        public IObjectSpace ObjectSpace { get; }
        public Version CurrentDBVersion { get; }
        public ModuleUpdater(IObjectSpace objectSpace, Version currentDBVersion) {
            ObjectSpace = objectSpace;
            CurrentDBVersion = currentDBVersion;
        }
        public virtual void UpdateDatabaseBeforeUpdateSchema() { }
        public virtual void UpdateDatabaseAfterUpdateSchema() { }
    }
}

namespace DevExpress.ExpressApp.Templates {
    public enum ActionItemPaintStyle { Default, Caption, Image, CaptionAndImage }
}

namespace DevExpress.ExpressApp.Actions {
    public abstract class ActionBase {
        public string Id { get; set; }
        public string Caption { get; set; }
        public string ImageName { get; set; }
        public string ToolTip { get; set; }
        public string ConfirmationMessage { get; set; }
        public ActionItemPaintStyle PaintStyle { get; set; }
        public Controller Controller { get; internal set; }
        protected ActionBase(Controller owner, string id) {
            Id = Caption = id;
            owner.Actions.Add(this);
        }
        protected ActionBase(IContainer container) { }
        /// <summary>Runs the action from the console; argument is the rest of the line.</summary>
        protected internal abstract void Run(string argument);
        protected void ShowView(ShowViewParameters parameters) => Controller.Application.ShowViewStrategy.ShowView(parameters);
    }
    public class ActionBaseEventArgs : EventArgs {
        public ShowViewParameters ShowViewParameters { get; } = new ShowViewParameters();
    }
    public class SimpleActionExecuteEventArgs : ActionBaseEventArgs { }
    public class SimpleAction : ActionBase {
        public event EventHandler<SimpleActionExecuteEventArgs> Execute;
        /// <summary>
        /// The category is ignored here, while XAF uses it to place the action in the toolbar.
        /// </summary>
        public SimpleAction(Controller owner, string id, Persistent.Base.PredefinedCategory category) : base(owner, id) { }
        public void DoExecute() {
            var args = new SimpleActionExecuteEventArgs();
            Execute?.Invoke(this, args);
            ShowView(args.ShowViewParameters);
        }
        protected internal override void Run(string argument) => DoExecute();
    }
    public class ChoiceActionItem {
        public string Caption { get; set; }
        public object Data { get; set; }
        public ChoiceActionItem(string caption, object data) {
            Caption = caption;
            Data = data;
        }
    }
    public class SingleChoiceActionExecuteEventArgs : ActionBaseEventArgs {
        public ChoiceActionItem SelectedChoiceActionItem { get; internal set; }
    }
    public class SingleChoiceAction : ActionBase {
        public List<ChoiceActionItem> Items { get; } = new List<ChoiceActionItem>();
        public event EventHandler<SingleChoiceActionExecuteEventArgs> Execute;
        public SingleChoiceAction(Controller owner, string id, Persistent.Base.PredefinedCategory category) : base(owner, id) { }
        public void DoExecute(ChoiceActionItem item) {
            var args = new SingleChoiceActionExecuteEventArgs { SelectedChoiceActionItem = item };
            Execute?.Invoke(this, args);
            ShowView(args.ShowViewParameters);
        }
        protected internal override void Run(string argument) => DoExecute(Items.First(i => i.Caption == argument));
    }
    public class CustomizePopupWindowParamsEventArgs : EventArgs {
        public View View { get; set; }
    }
    public class PopupWindowShowActionExecuteEventArgs : ActionBaseEventArgs { }
    public delegate void CustomizePopupWindowParamsEventHandler(object sender, CustomizePopupWindowParamsEventArgs e);
    public delegate void PopupWindowShowActionExecuteEventHandler(object sender, PopupWindowShowActionExecuteEventArgs e);
    /// <summary>Shows the view that CustomizePopupWindowParams gives in a dialog; OK runs Execute.</summary>
    public class PopupWindowShowAction : ActionBase {
        public string AcceptButtonCaption { get; set; }
        public string CancelButtonCaption { get; set; }
        public event CustomizePopupWindowParamsEventHandler CustomizePopupWindowParams;
        public event PopupWindowShowActionExecuteEventHandler Execute;
        public PopupWindowShowAction(IContainer container) : base(container) { }
        protected internal override void Run(string argument) {
            var args = new CustomizePopupWindowParamsEventArgs();
            CustomizePopupWindowParams?.Invoke(this, args);
            var dialog = new SystemModule.DialogController();
            dialog.Accepting += (sender, e) => Execute?.Invoke(this, new PopupWindowShowActionExecuteEventArgs());
            var parameters = new ShowViewParameters { CreatedView = args.View };
            parameters.Controllers.Add(dialog);
            ShowView(parameters);
        }
    }
}

namespace DevExpress.ExpressApp.SystemModule {
    public class SystemModule : ModuleBase { }
    public class DialogControllerAcceptingEventArgs : CancelEventArgs { }
    public class DialogController : ViewController {
        public event EventHandler<DialogControllerAcceptingEventArgs> Accepting;
        internal void Accept() => Accepting?.Invoke(this, new DialogControllerAcceptingEventArgs());
    }
}

namespace DevExpress.ExpressApp.Validation {
    public class ValidationModule : ModuleBase { }
}

namespace DevExpress.ExpressApp.ConditionalAppearance {
    public class ConditionalAppearanceModule : ModuleBase { }
    /// <summary>Criteria, evaluated on an object, decide whether the appearance applies to it.</summary>
    public class AppearanceAttribute : Attribute {
        public string Id { get; }
        public string Criteria { get; }
        public string BackColor { get; set; }
        public string TargetItems { get; set; }
        public string AppearanceItemType { get; set; }
        public bool Enabled { get; set; } = true;
        public AppearanceAttribute(string id) { Id = id; }
        public AppearanceAttribute(string id, string criteria) : this(id) { Criteria = criteria; }
    }
}

namespace DevExpress.Persistent.Base {
    public enum PredefinedCategory { Edit, View }
    public class DefaultClassOptionsAttribute : Attribute { }
    public static class CalculatedPersistentAliasHelper {
        /// <summary>No class here has a calculated persistent alias, so there is nothing to customize.</summary>
        public static void CustomizeTypesInfo(ITypesInfo typesInfo) { }
    }
}

namespace DevExpress.Persistent.Base.Tracing {
    /// <summary>Writes to System.Diagnostics.Trace.</summary>
    public static class Tracer {
        public static void LogText(string text, params object[] args) => Trace.WriteLine(args.Length == 0 ? text : string.Format(text, args));
        public static void LogValue(string name, object value) => Trace.WriteLine($"{name}: {value}");
        public static void LogSeparator(string text) => Trace.WriteLine("==== " + text);
    }
}

namespace DevExpress.Persistent.BaseImpl {
    public enum OidInitializationMode { OnSaving, AfterConstruction }
    [NonPersistent]
    public abstract class BaseObject : XPCustomObject {
        Guid oid;
        public static OidInitializationMode OidInitializationMode { get; set; }
        protected BaseObject(Session session) : base(session) { }
        public Guid Oid { get => oid; set => SetPropertyValue(nameof(Oid), ref oid, value); }
        public override void AfterConstruction() {
            base.AfterConstruction();
            // Under OnSaving, which is the enum's default value here, this stub never assigns Oid.
            // DevExpress's BaseObject assigns a new Guid when the object is saved.
            if (OidInitializationMode == OidInitializationMode.AfterConstruction) Oid = Guid.NewGuid();
        }
    }
    public class FileData : BaseObject {
        public FileData(Session session) : base(session) { }
    }
}

namespace DevExpress.Persistent.Validation {
    public static class DefaultContexts { public const string Save = "Save"; }
    public class RuleRequiredFieldAttribute : Attribute {
        public string Id { get; }
        public string TargetContextIDs { get; }
        public RuleRequiredFieldAttribute(string id, string targetContextIDs) {
            Id = id;
            TargetContextIDs = targetContextIDs;
        }
    }
    public class ValidationException : Exception {
        public ValidationException(string message) : base(message) { }
    }
    public static class Validator {
        public static RuleSet RuleSet { get; } = new RuleSet();
    }
    public class RuleSet {
        /// <summary>Checks the RuleRequiredField rules added for the context and throws naming the broken ones.</summary>
        public bool Validate(ExpressApp.IObjectSpace objectSpace, object target, string context) {
            // Only RuleRequiredField rules added through the types info with AddAttribute count,
            // since FindAttributes reads nothing declared in code, and the context must equal
            // TargetContextIDs exactly. XAF also reads rule attributes declared on the class,
            // checks every rule kind and accepts a semicolon-separated list of contexts.
            var broken = target.GetType().GetProperties()
                .SelectMany(p => ExpressApp.XafTypesInfo.Instance.FindAttributes<RuleRequiredFieldAttribute>(target.GetType(), p.Name)
                    .Where(r => r.TargetContextIDs == context && p.GetValue(target) is null or ""))
                .Select(r => r.Id).ToList();
            if (broken.Count > 0) throw new ValidationException("Data Validation Error: the rules " + string.Join(", ", broken) + " are broken.");
            return true;
        }
    }
}
