// Stand-in for the host's API: what the ProjectSetupTools add-in reads and sets on views. A view's
// name, scale, scope box, phase, phase filter, description and sheet number are its parameters,
// as in the host; a new view gets them from NewView.
namespace Autodesk.Revit.DB
{
    public partial class View
    {
        private ElementId _viewTemplateId = ElementId.InvalidElementId;

        public bool IsTemplate { get; set; }
        public ViewType ViewType { get; set; }
        public XYZ Origin { get; set; } = XYZ.Zero;

        public ElementId ViewTemplateId
        {
            get => _viewTemplateId;
            set { var old = _viewTemplateId; _viewTemplateId = value; Journal(() => _viewTemplateId = old); }
        }

        /// <summary>Names are unique among views of one view type.</summary>
        public override string Name
        {
            get => base.Name;
            set
            {
                if (Document is not null && Document.Elements.OfType<View>().Any(v => v != this && v.ViewType == ViewType && string.Equals(v.Name, value, StringComparison.OrdinalIgnoreCase)))
                    throw new Autodesk.Revit.Exceptions.ArgumentException("The name \"" + value + "\" is already in use.");
                if (get_Parameter(BuiltInParameter.VIEW_NAME) is { } p) p.Set(value);
                else base.Name = value;
            }
        }

        /// <summary>A scale the view's template controls is read-only, and setting it throws.</summary>
        public int Scale
        {
            get => get_Parameter(BuiltInParameter.VIEW_SCALE)?.AsInteger() ?? 100;
            set
            {
                if (get_Parameter(BuiltInParameter.VIEW_SCALE)?.Set(value) != true)
                    throw new Autodesk.Revit.Exceptions.InvalidOperationException("The view scale cannot be set.");
            }
        }

        protected internal override void OnParameterChanged(Parameter parameter)
        {
            if (parameter.Id.Value == (long)BuiltInParameter.VIEW_NAME) base.Name = parameter.AsString() ?? "";
        }

        /// <summary>Copies the template's view settings (every parameter both have, but the name) onto this view.</summary>
        public void ApplyViewTemplateParameters(View template)
        {
            foreach (var source in template.Parameters)
            {
                if (source.Id.Value == (long)BuiltInParameter.VIEW_NAME || !source.HasValue) continue;
                var target = get_Parameter((BuiltInParameter)source.Id.Value);
                if (target is null || target.IsReadOnly) continue;
                switch (source.StorageType)
                {
                    case StorageType.Integer: target.Set(source.AsInteger()); break;
                    case StorageType.Double: target.Set(source.AsDouble()); break;
                    case StorageType.String: target.Set(source.AsString() ?? ""); break;
                    case StorageType.ElementId: target.Set(source.AsElementId()); break;
                }
            }
        }

        /// <summary>A dependent copy keeps the view's settings and names itself "Name - Dependent n".</summary>
        public ElementId Duplicate(ViewDuplicateOption option)
        {
            if (this is ViewSheet || IsTemplate) throw new Autodesk.Revit.Exceptions.InvalidOperationException("This view cannot be duplicated.");
            var copy = (View)Activator.CreateInstance(GetType(), true)!;
            foreach (var field in GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                field.SetValue(copy, field.GetValue(this));
            string suffix = option == ViewDuplicateOption.AsDependent ? " - Dependent " : " Copy ";
            int n = 1;
            while (Document.Elements.OfType<View>().Any(v => v.ViewType == ViewType && v.Name == Name + suffix + n)) n++;
            NewView(Document, copy, GetTypeId(), ViewType, Name + suffix + n);
            copy.ApplyViewTemplateParameters(this);
            copy.ViewTemplateId = ViewTemplateId;
            if (option == ViewDuplicateOption.AsDependent) copy.PrimaryViewId = Id;
            return copy.Id;
        }

        private ElementId PrimaryViewId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Stand-in helper: registers a new view with the parameters every view has.</summary>
        internal static T NewView<T>(Document document, T view, ElementId typeId, ViewType viewType, string name) where T : View
        {
            document.AddElement(view);
            view.Category = document.GetCategory(viewType == ViewType.DrawingSheet ? BuiltInCategory.OST_Sheets : BuiltInCategory.OST_Views);
            view.TypeId = typeId;
            view.ViewType = viewType;
            view.AddParameter(BuiltInParameter.VIEW_NAME, StorageType.String, "");
            view.AddParameter(BuiltInParameter.VIEW_SCALE, StorageType.Integer, 100);
            view.AddParameter(BuiltInParameter.VIEW_DESCRIPTION, StorageType.String, "");
            view.AddParameter(BuiltInParameter.VIEWER_VOLUME_OF_INTEREST_CROP, StorageType.ElementId, ElementId.InvalidElementId);
            view.AddParameter(BuiltInParameter.VIEW_PHASE, StorageType.ElementId, ElementId.InvalidElementId);
            view.AddParameter(BuiltInParameter.VIEW_PHASE_FILTER, StorageType.ElementId, ElementId.InvalidElementId);
            view.AddParameter(BuiltInParameter.VIEWER_SHEET_NUMBER, StorageType.String, null, readOnly: true);
            view.Name = name;
            return view;
        }

        /// <summary>Stand-in helper: the name a new view takes, "Base" or else "Base(n)".</summary>
        internal static string FreeName(Document document, ViewType viewType, string baseName)
        {
            string name = baseName;
            for (int n = 1; document.Elements.OfType<View>().Any(v => v.ViewType == viewType && string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase)); n++)
                name = baseName + "(" + n + ")";
            return name;
        }
    }
}
