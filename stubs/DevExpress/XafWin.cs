// Stand-in for the XAF Windows application: a plain console window. It prints the navigation items
// (classes with DefaultClassOptions) and the window's actions, then reads lines:
//   a navigation item's name opens its list view; "open N" opens row N in a detail view;
//   a line that starts with an action's id or caption runs it (the rest of the line names a choice);
//   in a detail view or dialog "FIELD=VALUE" sets a field, "OK" accepts, "Cancel" closes;
//   "exit" or the end of input ends.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using DevExpress.Data.Filtering;
using DevExpress.ExpressApp.Actions;
using DevExpress.ExpressApp.ConditionalAppearance;
using DevExpress.ExpressApp.SystemModule;
using DevExpress.Persistent.Base;
using DevExpress.Xpo;

namespace DevExpress.ExpressApp.Win {
    public class WinApplication : XafApplication {
        readonly Stack<Frame> frames = new Stack<Frame>();
        public TextReader In { get; set; } = Console.In;
        IEnumerable<Type> NavigationItems => TypesInfo.Types.Where(t => t.Value.Attributes.OfType<DefaultClassOptionsAttribute>().Any()).Select(t => t.Key);
        IEnumerable<ActionBase> Actions => frames.Peek().Controllers.Where(c => c.Active).SelectMany(c => c.Actions);

        /// <summary>
        /// Runs a console read loop here, unlike XAF, whose WinApplication.Start shows a Windows
        /// Forms main window.
        /// </summary>
        public void Start() {
            frames.Push(CreateFrame(true, null, new Controller[0]));
            Out.WriteLine("Navigation: " + string.Join(", ", NavigationItems.Select(t => t.Name)));
            Print();
            for (string line; (line = In.ReadLine()?.Trim()) != null && line != "exit";) {
                try { Command(line); }
                catch (Exception ex) { Out.WriteLine("Error: " + ex.GetBaseException().Message); }
            }
        }
        protected internal override void ShowDialog(Frame frame) => frames.Push(frame);

        void Command(string line) {
            Frame frame = frames.Peek();
            Type item = NavigationItems.FirstOrDefault(t => t.Name == line);
            if (item != null) {
                while (frames.Count > 1) frames.Pop();
                frames.Peek().SetView(new ListView(CreateObjectSpace(), item));
            }
            else if (line.StartsWith("open ") && frame.View is ListView list)
                frames.Push(CreateFrame(false, CreateDetailView(list.ObjectSpace, list.Objects[int.Parse(line.Substring(5)) - 1]), new Controller[0]));
            else if (line == "OK" && frame.GetController<DialogController>() != null) {
                frame.GetController<DialogController>().Accept();
                frames.Pop();
            }
            else if (line == "Cancel" && frames.Count > 1) frames.Pop();
            else if (frame.View is DetailView detail && line.Contains('=')) SetField(detail, line.Split('=', 2));
            else {
                var action = Actions.Select(a => (a, name: line.StartsWith(a.Id) ? a.Id : line.StartsWith(a.Caption) ? a.Caption : null))
                    .Where(a => a.name != null).OrderByDescending(a => a.name.Length).FirstOrDefault();
                if (action.a == null) throw new InvalidOperationException("Unknown command: " + line);
                action.a.Run(line.Substring(action.name.Length).Trim());
            }
            Print();
        }
        void SetField(DetailView view, string[] field) {
            PropertyInfo property = view.ObjectType.GetProperty(field[0].Trim());
            string text = field[1].Trim();
            property.SetValue(view.CurrentObject, typeof(PersistentBase).IsAssignableFrom(property.PropertyType)
                ? view.ObjectSpace.CreateCollection(property.PropertyType).Cast<object>().First(o => Display(o) == text)
                : Convert.ChangeType(text, property.PropertyType));
        }

        void Print() {
            Frame frame = frames.Peek();
            if (frame.View is ListView list) {
                int row = 0;
                foreach (object obj in list.Objects) Out.WriteLine($"{++row}. {Describe(obj)}{BackColor(obj)}");
            }
            else if (frame.View != null) Out.WriteLine($"{frame.View.ObjectType.Name}: {Describe(frame.View.CurrentObject)}");
            if (frame.GetController<DialogController>() != null) Out.WriteLine("Dialog: OK, Cancel");
            Out.WriteLine("Actions: " + string.Join(", ", Actions.Select(a => $"{a.Caption} ({a.Id})")));
        }
        static string Describe(object obj) => string.Join(" ", obj.GetType().GetProperties()
            .Where(p => p.DeclaringType.Assembly != typeof(XafApplication).Assembly && p.GetCustomAttribute<BrowsableAttribute>()?.Browsable != false)
            .Select(p => $"{p.Name}={Display(p.GetValue(obj))}"));
        static string Display(object value) {
            if (!(value is PersistentBase)) return Convert.ToString(value);
            string property = value.GetType().GetCustomAttribute<DefaultPropertyAttribute>()?.Name ?? "Name";
            return Convert.ToString(value.GetType().GetProperty(property)?.GetValue(value) ?? value);
        }
        /// <summary>The back color of the appearance rules whose criteria the object fits.</summary>
        string BackColor(object obj) => string.Concat(TypesInfo.FindAttributes<AppearanceAttribute>(obj.GetType())
            .Where(a => a.BackColor != null && CriteriaOperator.Parse(a.Criteria).Fit(obj)).Select(a => $" [{a.BackColor}]"));
    }
}
