// Stand-in for the admin host's SDK (Solo.Admin.SDK): the manifest builders. Each call is recorded
// as plain data under the name of the method that took it, so a manifest serializes to JSON with
// every value it was given; nothing is checked.
using System.Runtime.CompilerServices;
using Solo.Admin.SDK.Definitions;
using Solo.Admin.SDK.Records;

namespace Solo.Admin.SDK.Builders;

/// <summary>Records every call made on a builder, in order, under the method's name.</summary>
public abstract class ManifestNode<TSelf> : Dictionary<string, object?> where TSelf : ManifestNode<TSelf>
{
    public TSelf WithDescription(string description) => Record(description);

    public TSelf WithCompactItem(string primaryProperty, string? secondaryProperty) =>
        Record(new { primaryProperty, secondaryProperty });

    public TSelf WithBooleanTabs(string property, string trueLabel, string falseLabel, string trueEmptyText,
        string falseEmptyText, string? matchProperty = null, string? matchValue = null) =>
        Record(new { property, trueLabel, falseLabel, trueEmptyText, falseEmptyText, matchProperty, matchValue });

    protected TSelf Record(object? value, [CallerMemberName] string call = "")
    {
        var key = char.ToLowerInvariant(call[0]) + call[1..];
        if (!TryGetValue(key, out var calls))
        {
            this[key] = calls = new List<object?>();
        }

        ((List<object?>)calls!).Add(value);
        return (TSelf)this;
    }

    protected static T Configure<T>(T node, Action<T>? configure)
    {
        configure?.Invoke(node);
        return node;
    }
}

public enum ViewType
{
    Collection
}

public static class AdminManifest
{
    public static AppManifest App(string serviceId, string name, string category, string version, string description) =>
        new()
        {
            ["serviceId"] = serviceId, ["name"] = name, ["category"] = category, ["version"] = version,
            ["description"] = description
        };
}

public sealed class ManifestBuilder : ManifestNode<ManifestBuilder>
{
    public ManifestBuilder AddService(string id, string name, Action<ServiceBuilder> configure) =>
        Record(new { id, name, service = Configure(new ServiceBuilder(), configure) });

    public AdminManifestDefinition Build() => new(this);
}

public sealed class ServiceBuilder : ManifestNode<ServiceBuilder>
{
    public ServiceBuilder AddNavigationItem(string id, string title, string screenId, string route) =>
        Record(new { id, title, screenId, route });

    public ServiceBuilder AddCollectionScreen(string id, string title, string route,
        Action<CollectionScreenBuilder> configure) =>
        Record(new { id, title, route, screen = Configure(new CollectionScreenBuilder(), configure) });
}

public sealed class CollectionScreenBuilder : ManifestNode<CollectionScreenBuilder>
{
    public CollectionScreenBuilder WithViewType(ViewType viewType) => Record(viewType.ToString());

    public CollectionScreenBuilder WithIdentity(string id, string title, string group) => Record(new { id, title, group });

    public CollectionScreenBuilder WithActions(params string[] actionIds) => Record(actionIds);

    public CollectionScreenBuilder WithDefaultOptionsActions(params string[] actionIds) => Record(actionIds);

    public CollectionScreenBuilder WithDetailActions(params string[] actionIds) => Record(actionIds);

    public CollectionScreenBuilder WithItems(string itemsProperty, string idProperty, string titleProperty,
        string keyProperty, string searchProperty) =>
        Record(new { itemsProperty, idProperty, titleProperty, keyProperty, searchProperty });

    public CollectionScreenBuilder AddRolesCell() => Record(true);

    public CollectionScreenBuilder AddListField(string property) => Record(property);

    public CollectionScreenBuilder WithCreatedItem(string idProperty) => Record(idProperty);

    public CollectionScreenBuilder WithLabels(string createLabel, string deleteLabel, string deleteConfirmation,
        string emptyText) => Record(new { createLabel, deleteLabel, deleteConfirmation, emptyText });

    public CollectionScreenBuilder WithDeleteAvailabilityProperty(string property) => Record(property);

    public CollectionScreenBuilder WithDeleteConfirmationProperty(string property) => Record(property);

    public CollectionScreenBuilder WithOneTimeSecret(string property, string label, string hint) =>
        Record(new { property, label, hint });

    public CollectionScreenBuilder WithToggle(string label, string property, string actionId) =>
        Record(new { label, property, actionId });

    public CollectionScreenBuilder AddDetailField(string property, string label, string? emptyText = null,
        string? mode = null, string? separator = null) => Record(new { property, label, emptyText, mode, separator });

    public CollectionScreenBuilder AddPreviewSection(string id, string title, Action<SectionBuilder> configure) =>
        Record(new { id, title, section = Configure(new SectionBuilder(), configure) });

    public CollectionScreenBuilder WithEditor(string title, string description, Action<EditorBuilder> configure) =>
        Record(new { title, description, editor = Configure(new EditorBuilder(), configure) });

    public CollectionScreenBuilder AddAction(string actionId, string? label = null,
        Func<ActionBuilder, ActionBuilder>? configure = null) =>
        Record(new { actionId, label, action = configure?.Invoke(new ActionBuilder()) });
}

public sealed class SectionBuilder : ManifestNode<SectionBuilder>
{
    public SectionBuilder WithLoadAction(string actionId, string? idParameter = null, bool optionsResponse = false) =>
        Record(new { actionId, idParameter, optionsResponse });

    public SectionBuilder WithItems(string itemsProperty, string idProperty, string titleProperty, string emptyText) =>
        Record(new { itemsProperty, idProperty, titleProperty, emptyText });

    public SectionBuilder WithCount(string property) => Record(property);

    public SectionBuilder WithSelection(string property, string? selectedProperty = null) =>
        Record(new { property, selectedProperty });

    public SectionBuilder WithAddAction(string actionId, string availabilityProperty) =>
        Record(new { actionId, availabilityProperty });

    public SectionBuilder WithDeleteAction(string actionId, string idParameter, string? availabilityProperty = null) =>
        Record(new { actionId, idParameter, availabilityProperty });

    public SectionBuilder WithExpansion(string actionId, string idProperty, Action<ExpansionBuilder> configure) =>
        Record(new { actionId, idProperty, expansion = Configure(new ExpansionBuilder(), configure) });
}

public sealed class ExpansionBuilder : ManifestNode<ExpansionBuilder>
{
    public ExpansionBuilder WithParentIdParameter(string parameter) => Record(parameter);

    public ExpansionBuilder WithItems(string itemsProperty, string titleProperty, string emptyText) =>
        Record(new { itemsProperty, titleProperty, emptyText });
}

public sealed class EditorBuilder : ManifestNode<EditorBuilder>
{
    public EditorBuilder AddToggle(string label, string property, string actionId) => Record(new { label, property, actionId });

    public EditorBuilder WithSaveAction(string actionId, string saveLabel, string cancelLabel) =>
        Record(new { actionId, saveLabel, cancelLabel });

    public EditorBuilder AddSection(string id, string title, Action<SectionBuilder> configure) =>
        Record(new { id, title, section = Configure(new SectionBuilder(), configure) });
}

public sealed class ActionBuilder : ManifestNode<ActionBuilder>
{
    public ActionBuilder AsButton() => Record(true);

    public ActionBuilder ReloadOnSuccess() => Record(true);

    public ActionBuilder WithTransport(string method, string path) => Record(new { method, path });

    public ActionBuilder WithResponseKind(string kind) => Record(kind);

    public ActionBuilder WithConfirmation(string message) => Record(message);

    public ActionBuilder WithAvailabilityProperty(string property) => Record(property);

    public ActionBuilder WithOneTimeSecret(string property) => Record(property);

    public ActionBuilder WithInlineForm(Action<FormBuilder> configure) => Record(Configure(new FormBuilder(), configure));
}

public sealed class FormBuilder : ManifestNode<FormBuilder>
{
    public FormBuilder WithSubmitLabel(string label) => Record(label);

    public FormBuilder AddField(string name, string type, string label, Action<FieldBuilder>? configure = null) =>
        Record(new { name, type, label, field = Configure(new FieldBuilder(), configure) });

    public FormBuilder RequireAny(string message, params string[] fields) => Record(new { message, fields });
}

public sealed class FieldBuilder : ManifestNode<FieldBuilder>
{
    public FieldBuilder WithAttention(bool attention = true) => Record(attention);

    public FieldBuilder WithPlaceholder(string text) => Record(text);

    public FieldBuilder WithRemoteOptions(string actionId, string descriptionProperty, string availabilityProperty) =>
        Record(new { actionId, descriptionProperty, availabilityProperty });

    public FieldBuilder WithOptions(string actionId, string itemsProperty, string valueProperty, string labelProperty,
        string searchProperty) => Record(new { actionId, itemsProperty, valueProperty, labelProperty, searchProperty });

    public FieldBuilder WithDropdownOptions(string actionId, bool loadOnOpen) => Record(new { actionId, loadOnOpen });
}
