/*
 * Abstract sort order for an item list: one field and a direction, plus a link to the previous
 * sort and to the dispatcher. Derived classes set the field and direction in SetSort. Equality, in
 * both Equals overloads and both operators, looks only at field and direction, so two sorts with
 * different previous sorts or dispatchers compare equal.
 */
using System;
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;

namespace ZentaTor.MessagingSystemCollaboration.CommonClasses.BaseClasses
{
	/// <summary>
	/// Summary description for SortBase.
	/// </summary>
	public abstract class SortBase : ISort
	{
	  protected FilterItemType _SortField;
	  protected bool _Descending = false;
		protected SortBase _PreviousSort = null;
		protected CommonClasses.BaseClasses.DispatcherBase _Dispatcher;

	  #region ISort Members

    public abstract void SetSort(FilterItemType field, bool descending);

	  public FilterItemType SortField
	  {
		  get
		  {
			  return _SortField;
		  }
	  }

	  public bool Descending
	  {
		  get
		  {
			  return _Descending;
		  }
	  }

	  #endregion
    #region Internal interface

    /// <summary>
    /// Copies only field and direction; this instance keeps its own previous sort and dispatcher.
    /// </summary>
    internal void Assign(SortBase sort)
    {
		  _SortField = sort._SortField;
		  _Descending = sort._Descending;
    }
		internal SortBase PreviousSort
		{
			get
			{
				return _PreviousSort;
			}
		}

    #endregion

    public override string ToString()
    {
      // Gives the field's enum name in brackets, with no direction.
      return "[" + _SortField.ToString() + "]";
    }

		#region Equals & CopmareTo Methods

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;

			SortBase sort = obj as SortBase;

			if (sort == null)
				return false;

			return (_Descending == sort._Descending) && (_SortField == sort._SortField);
		}

		public bool Equals(SortBase sort)
		{
			if (sort == null)
				return false;

			return (_Descending == sort._Descending) && (_SortField == sort._SortField);
		}

		public static bool operator == (SortBase a, SortBase b)
		{
			// If both are null, or both are same instance, return true.
			if (System.Object.ReferenceEquals(a, b)) 
			{
				return true;
			}

			// If one is null, but not both, return false.
			if (((object)a == null) || ((object)b == null)) 
			{
				return false;
			}

			// Return true if the fields match:
			return a.Equals(b);
		}

	  public override int GetHashCode()
	  {
		  return base.GetHashCode ();
	  }

	  public static bool operator !=(SortBase a, SortBase b)
		{
			// Defined through == so the two operators always agree.
			return !(a == b);
		}

		#endregion

    public SortBase(SortBase prev_sort, CommonClasses.BaseClasses.DispatcherBase dispatcher)
    {
		  _PreviousSort = prev_sort;
		  _Dispatcher = dispatcher;
    }
    /// <summary>
    /// Leaves the previous sort and dispatcher null and the direction ascending.
    /// </summary>
    public SortBase()
    {
    }
	}
}
