/*
 * Ordered list of filter items that serves as a folder filter, with lookup by position or by
 * field; derived classes create the items.
 */
using System.Collections.Generic;
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;

namespace ZentaTor.MessagingSystemCollaboration.CommonClasses.BaseClasses
{
	/// <summary>
	/// Summary description for SimpleFilterBase.
	/// </summary>
	public abstract class SimpleFilterBase : IFolderFilter
	{
    protected List<IFilterItem> _InnerList = new List<IFilterItem>();
    protected SimpleFilterBase() {}

    public abstract IFilterItem CreateFilterItem(FilterItemType filter_item_type);

    public int Count
    {
      get
      {
        return _InnerList.Count;
      }
    }

    public void Add(IFilterItem filter_item)
    {
      _InnerList.Add(filter_item);
    }

    public void Remove(IFilterItem filter_item)
    {
      // A null item is ignored; otherwise only the first equal entry is removed.
      if (filter_item != null)
        _InnerList.Remove(filter_item);
    }

    public void Clear()
    {
      _InnerList.Clear();
    }

    public IFilterItem this[int index]
    {
      get
      {
        return _InnerList[index];
      }
    }

    public IFilterItem this[FilterItemType by_field]
    {
      get
      {
        // Matches the enum member's name against each item's FieldName in order and returns the
        // first hit, or null when none match.
        for (int i = 0; i < _InnerList.Count; i++)
          if (_InnerList[i].FieldName == by_field.ToString())
            return _InnerList[i];

        return null;
      }
    }
	}
}
