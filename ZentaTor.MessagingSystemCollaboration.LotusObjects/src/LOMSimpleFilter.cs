/*
 * Turns a list of filter items into a Notes selection formula. ToString starts from a fixed test
 * for person documents and appends one case-insensitive prefix test per item, all joined with "&".
 * CreateFilterItem creates LOMSimpleFilterItem objects, which map each filter type to a Notes
 * field name. LOMSort stores this formula text when it builds a view and compares it again on each
 * GetView, so any change to the items leads to a new view.
 */
using System;
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using ZentaTor.MessagingSystemCollaboration.CommonClasses.BaseClasses;


namespace ZentaTor.MessagingSystemCollaboration.LotusObjects
{
    [System.Runtime.InteropServices.Guid("F4B5517A-6536-4bfa-8DDA-D113201043E9")]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class LOMSimpleFilter : SimpleFilterBase, IFolderFilter
    {
        public override IFilterItem CreateFilterItem(FilterItemType filter_item_type)
        {
            return new LOMSimpleFilterItem(filter_item_type);
        }

        private static string _EscapeFormulaText(string text)
        {
            // Backslashes are doubled first, so the backslashes added before quotes are not
            // doubled again. For example, O'Brien becomes O\'Brien, and a\b becomes a\\b.
            return text.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private string _GetFormulaForFilterItem(IFilterItem filter_item)
        {
            // Both the field and the argument are lowercased, so the match ignores case. For
            // example, LAST_NAME with "Sm" gives " & @Begins( @LowerCase(LastName); 'sm' )".
            return
                " & @Begins( @LowerCase(" + filter_item.FieldName + "); '" + _EscapeFormulaText(filter_item.SearchArgument.ToLower()) + "' )";
        }

        public override string ToString()
        {
            // With no filter items, the formula selects every document whose Type contains
            // 'Person'.
            string formula = "SELECT @Contains( Type; 'Person' )";
            
            // The formula is rebuilt on every call, and its text follows the order of the items in
            // the list.
            foreach (IFilterItem filter_item in this._InnerList)
            {
                formula += _GetFormulaForFilterItem(filter_item);
            }

            return formula;
        }
    }


    [System.Runtime.InteropServices.Guid("5F6B7192-4222-4b8c-A1A4-04BE08BBF1EC")]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class LOMSimpleFilterItem : FilterItemBase
    {
        public LOMSimpleFilterItem(FilterItemType item_type)
            : base(item_type)
        {
            // A type with no case here keeps whatever field name the base constructor left.
            switch (item_type)
            {
                case FilterItemType.FIRST_NAME:
                    {
                        _FieldName = "FirstName";
                        break;
                    }
                case FilterItemType.LAST_NAME:
                    {
                        _FieldName = "LastName";
                        break;
                    }
                case FilterItemType.PHONE_NUMBER:
                    {
                        _FieldName = "OfficePhoneNumber";
                        break;
                    }
                case FilterItemType.MOBILE_NUMBER:
                    {
                        _FieldName = "CellPhoneNumber";
                        break;
                    }
                case FilterItemType.ORGANIZATION:
                    {
                        _FieldName = "CompanyName";
                        break;
                    }
                case FilterItemType.EMAIL:
                    {
                        _FieldName = "MailAddress";
                        break;
                    }

            }
        }
    }
}
