using System;
using System.Collections.Generic;

using Microsoft.MediaCenter.UI;

namespace mControl
{
    /// <summary>
    /// A simple page generator used to hold a list of objects that 
    /// should be rendered - no filtering capacity
    /// </summary>
    public class ContentPage : ModelItem
    {
        // private member
        private System.Collections.IList content;
 
        // property
        public System.Collections.IList Content
        {
            get { return this.content; }
            set
            {
                if (this.content != value)
                {
                    this.content = value;
                    FirePropertyChanged("Content");
                }
            }
        }
    }

    /// <summary>
    /// A content page with filtering capacity.
    /// all the relevant page is specified in the "content" property
    /// and is fired when the Chosen property changes
    /// </summary>
    public class FilteredContentPage : ContentPage
    {
        // member
        private Choice filters;
 
        // property
        public virtual Choice Filters
        {
            get { return filters; }
            set
            {
                if (filters != value)
                {
                    // Unhooks the old Choice first, so it stops raising events on this page.
                    if (filters != null)
                    {
                        filters.ChosenChanged -= new EventHandler(OnActiveFilterChanged);
                    }
                    filters = value;
                    if (filters != null)
                    {
                        filters.ChosenChanged += new EventHandler(OnActiveFilterChanged);
                    }
                    // Also raised when Filters is set to null, so subscribers refresh at once.
                    OnActiveFilterChanged(filters, EventArgs.Empty);
                    FirePropertyChanged("Filters");
                }
            }
        }


        /// <summary>
        /// An event that is raised when the filtering choice changes
        /// </summary>
        public event EventHandler ActiveFilterChanged;
        /// <summary>
        /// Raised with this page as sender, not the Choice.
        /// </summary>
        protected virtual void OnActiveFilterChanged(object sender, EventArgs args)
        {
            if (ActiveFilterChanged != null) ActiveFilterChanged(this, EventArgs.Empty);
        }
    }
}
