/*
 * Saves and loads the advanced tabs panel's expanded state and height as strings in the client
 * host's property store. Values are written with the invariant culture and read back with
 * Convert.ChangeType. A missing value or one that cannot be read falls back to false or to 144.
 */
using System;
using System.Globalization;
using SolbeVex.Component.Client.AddIn.AddInViews.V1300;

namespace SolbeVex.MediaEncoder.UI
{
    public class UIConfigurationManager
    {
        private const string ADVANCED_TABS_PANEL_EXPANDED_PROPERTY_NAME = "MediaEncoderAdvancedTabsPanelExpanded";
        private const string ADVANCED_TABS_PANEL_HEIGHT_PROPERTY_NAME = "MediaEncoderAdvancedTabsPanelHeight";

        #region Public Properties

        /// <summary>
        /// Must be set before any property is read or written.
        /// </summary>
        public ClientHostView ClientHost { get; set; }

        public bool AdvancedTabsPanelExpanded
        {
            get
            {
                bool expanded;
                // Gives true only when a value is stored and parses as true; a missing or
                // unreadable value gives false.
                return LoadProperty(ADVANCED_TABS_PANEL_EXPANDED_PROPERTY_NAME, out expanded) && expanded;
            }
            set { SaveProperty(ADVANCED_TABS_PANEL_EXPANDED_PROPERTY_NAME, value.ToString(CultureInfo.InvariantCulture)); }
        }

        public double AdvancedTabsPanelHeight
        {
            get
            {
                double height;
                // A stored "200.5" gives 200.5, while a missing value or "abc" gives 144.
                if (LoadProperty(ADVANCED_TABS_PANEL_HEIGHT_PROPERTY_NAME, out height))
                    return height;
                return 144.0; // Default value
            }
            set { SaveProperty(ADVANCED_TABS_PANEL_HEIGHT_PROPERTY_NAME, value.ToString(CultureInfo.InvariantCulture)); }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Converts the stored string to T with the invariant culture. A null string, a failed
        /// conversion or any other exception, a null ClientHost included, gives false and
        /// default(T).
        /// </summary>
        private bool LoadProperty<T>(string propertyName, out T propertyValue)
        {
            try
            {
                var propertyStringvalue = ClientHost.LoadProperty(propertyName);
                if (propertyStringvalue == null)
                {
                    propertyValue = default(T);
                    return false;
                }
                propertyValue = (T) Convert.ChangeType(propertyStringvalue, typeof (T), CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                propertyValue = default(T);
                return false;
            }
        }

        private void SaveProperty(string propertyName, string value)
        {
            // There is no catch here, so unlike loading, a failed save throws to the caller.
            ClientHost.SaveProperty(propertyName, value);
        }

        #endregion
    }
}
