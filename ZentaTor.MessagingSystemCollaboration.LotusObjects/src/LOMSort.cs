/*
 * Owns a temporary Domino view in its folder's database that LOMFolder pages through. The view
 * uses the folder filter's formula as its selection, has six contact columns, and is sorted on the
 * column chosen by the sort field. Each view name is recorded in LOMViewTracker when the view is
 * built and removed from it when the view is removed. GetView builds the view when there is none
 * or when the filter text differs from the stored formula. SetSort rebuilds the view only when the
 * field changes and then asks the dispatcher to refresh the current page. Building and removing
 * the view lock on this object, the same object LOMFolder.Update locks on.
 */
using System;
using System.Collections.Generic;
using ZentaTor.MessagingSystemCollaboration.CommonInterfaces;
using ZentaTor.MessagingSystemCollaboration.CommonClasses;
using ZentaTor.MessagingSystemCollaboration.CommonClasses.BaseClasses;
using Domino;

namespace ZentaTor.MessagingSystemCollaboration.LotusObjects
{
    [System.Runtime.InteropServices.Guid("3CF61D13-ED47-4e83-981D-DC6E89C327FD")]
    [System.Runtime.InteropServices.ComVisible(true)]
    public class LOMSort: SortBase
    {
        private LOMFolder _Folder;
        private string _Formula = String.Empty;
        /// <summary>
        /// Null before the first build and after RemoveView.
        /// </summary>
        private NotesView  _CurrentView;

        private string _GenerateViewName()
        {
            // The tick count makes each generated name different from earlier ones.
            return Constants.ViewNamePrefix + " (" + DateTime.Now.Ticks.ToString() + ")";
        }

        public void RemoveView()
        {
            if (_CurrentView != null)
            {
                // The name is read first, because the field is cleared once the view is removed.
                string view_to_remove = _CurrentView.Name;
                lock (this)
                {
                    _CurrentView.Remove();
                    _CurrentView = null;
                }
                // This happens outside the lock; the tracker takes its own lock.
                LOMViewTracker.RemoveViewName(view_to_remove);
            }
        }

        /// <summary>
        /// Used by the root folder. With no folder set, GetView would dereference a null folder.
        /// </summary>
        internal LOMSort():base()
        {
        }
        
        internal LOMSort(LOMFolder folder, SortBase prev_sort, DispatcherBase dispatcher)
            : base(prev_sort, dispatcher)
        {
            _Folder = folder;
        }
        
        /// <summary>
        /// A direction change alone does not rebuild the view: the view is sorted ascending and
        /// LOMFolder.Update walks it backwards for descending.
        /// </summary>
        public override void SetSort(FilterItemType field, bool descending)
        {
            if (_Dispatcher != null)
            {
                // When neither the direction nor the field changes, nothing is rebuilt or
                // refreshed.
                if (_Descending != descending || _SortField != field)
                {
                    if (_Descending != descending)
                        _Descending = descending;

                    if (_SortField != field)
                    {
                        _SortField = field;
                        _BuildView();
                    }

                    ((ItemCollection)_Folder.Items).ForceSetLastUpdatedPage(-1);
                    // The collection's last-updated page is set to -1 before the dispatcher is
                    // asked to refresh the current page.
                    _Dispatcher.RefreshFolder(_Folder, _Folder.Items.CurrentPage);
                }
            }
        }

        private void _SetSortModeForViewColumn(NotesViewColumn col)
        {
            col.IsSorted = true;
            if (_Descending == true)
            {
                col.IsSortDescending = true;
            }
        }
        
        private void _BuildView()
        {
            // The old view is removed before the lock is taken, since RemoveView locks on its own.
            RemoveView();

            lock (this)
            {
                // The formula is stored so GetView can later detect that the filter has changed.
                _Formula = _Folder.SimpleFilter.ToString();
                string view_name = _GenerateViewName();
                _CurrentView = _Folder.Database.CreateView(view_name, _Formula, null, false);
                _CurrentView.AutoUpdate = true;
                LOMViewTracker.AddViewName(view_name);
                _CurrentView.CreateColumn(1, "FirstName", "FirstName");
                _CurrentView.CreateColumn(2, "LastName", "LastName");
                _CurrentView.CreateColumn(3, "OfficePhoneNumber", "OfficePhoneNumber");
                _CurrentView.CreateColumn(4, "CellPhoneNumber", "CellPhoneNumber");
                _CurrentView.CreateColumn(5, "CompanyName", "CompanyName");
                // This column uses InternetAddress only when MailAddress is empty and
                // InternetAddress is not. Any address containing "cn=" is abbreviated.
                _CurrentView.CreateColumn(6, "EmailAddress",
                    "addr := @If(MailAddress = '' & InternetAddress != ''; @Trim(InternetAddress); @Trim(MailAddress));" +
                    "abbrAddr := @If(@Contains(@LowerCase(addr); 'cn='); @Name([Abbreviate]; addr); addr);" +
                    "abbrAddr");

                // The enum's numeric value picks a column from the zero-based Columns array, so
                // the FilterItemType values must line up with the column order above. Only
                // ascending order is set, whatever _Descending holds.
                int index = (int)_SortField;
                NotesViewColumn column = (NotesViewColumn)((object[])_CurrentView.Columns)[index];
                column.IsSorted = true;
            }
        }

        public NotesView GetView()
        {
            // Comparing the current filter text with the stored formula lets a filter change take
            // effect on the next page load, without an explicit call.
            if (_CurrentView == null || _Folder.SimpleFilter.ToString() != _Formula)
            {
                _BuildView();
            }
            return _CurrentView;
        }        
    }
}
