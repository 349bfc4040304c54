using System.Collections.ObjectModel;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CircuitToolsV3.Implementations.Classes;

public class ReportSectorBase : ObservableObject
{
    
    #region Backing Fields

        private bool isSelectableBackingField;
        private bool isSelectedBackingField;
        private bool isCheckedBackingField;
        private readonly string nameBackingField = string.Empty;
        private int sectorNumberBackingField;
        private ObservableCollection<ReportSectorBase> childrenBackingField = [];

        #endregion

     #region Public Properties

        /// <summary>
        /// Gets or sets whether the source can be user selected.
        /// </summary>
        /// <value>The is selectable.</value>
        public bool IsSelectable
        {
            get => isSelectableBackingField;
            set => SetProperty(ref isSelectableBackingField, value);
        }

        /// <summary>
        /// Gets or sets whether the item is currently selected (highlighted)
        /// </summary>
        /// <value>The is selected.</value>
        public bool IsSelected
        {
            get => isSelectedBackingField;
            set => SetProperty(ref isSelectedBackingField, value);
        }

        private bool isExpandedBackingField = true;
    
        /// <summary>
        /// Gets or sets whether the item is currently expanded (if it has children).
        /// </summary>
        /// <value>The is expanded.</value>
        public bool IsExpanded
        {
            get => isExpandedBackingField;
            set => SetProperty(ref isExpandedBackingField, value);
        }

        /// <summary>
        /// Gets or sets the item's name
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get => nameBackingField;
            init => SetProperty(ref nameBackingField, value);
        }

        /// <summary>
        /// Gets or sets the item's sector number.
        /// </summary>
        /// <value>The sector number.</value>
        public int SectorNumber
        {
            get => sectorNumberBackingField;
            set => SetProperty(ref sectorNumberBackingField, value);
        }

        /// <summary>
        /// Gets or sets a collection of ReportSectorBase objects that are children of the current item.
        /// </summary>
        /// <value>The children.</value>
        public  ObservableCollection<ReportSectorBase> Children
        {
            get => childrenBackingField;
            set => SetProperty(ref childrenBackingField, value);
        }

        /// <summary>
        /// Gets or sets whether the item is checked.
        /// </summary>
        /// <value>The is checked.</value>
        public bool IsChecked
        {
            get => isCheckedBackingField;

            set
            {
                if (!SetProperty(ref isCheckedBackingField, value))
                {
                    return; 
                }
                IServiceHelper.Send(NotifySignalMessage.Create());
            }
        }

        #endregion
}
