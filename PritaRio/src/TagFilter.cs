/*
 * Holds a named tag filter with exact and negated flags and a list of items, and formats it as
 * text.
 */
using System.Collections.Generic;
using System.Linq;

sealed class TagFilter
{
    private bool _isExact;
    private bool _isNegated;
    private string _name;
    private IList<string> _items = new List<string>();

    public required string Name
    {
        get => _name;
        set => _name = value;
    }

    public bool GetIsExact() => _isExact;

    public void SetIsExact(bool value) => _isExact = value;

    public bool GetIsNegated() => _isNegated;

    public void SetIsNegated(bool value) => _isNegated = value;

    public IList<string> GetItems() => _items;

    public void SetItems(IList<string> value) => _items = value;
    public override string ToString()
    {
        // A null or empty item list yields only the name.
        if (GetItems() is null || GetItems().Count == 0)
        {
            return Name;
        }

        // Each item gets a leading backslash and no separator, so Name "color" with items "a" and
        // "b" gives "color : \a\b : ".
        return Name + " : " + string.Join("", GetItems().Select(v => @"\" + v)) + " : ";
    }
}
