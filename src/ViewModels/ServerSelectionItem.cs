/*
 * Immutable server option record whose SelectionText reads SELECTED only while IsSelected is true.
 */
namespace BrareRix.ViewModels;

public sealed record ServerSelectionItem(string Id, string Name, string Endpoint, bool IsSelected)
{
    public string SelectionText => IsSelected ? "SELECTED" : string.Empty;
}
