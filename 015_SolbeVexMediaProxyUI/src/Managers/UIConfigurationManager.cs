/*
 * Persists two layout settings of the advanced tabs panel through the client host's string
 * property store. Values are saved as text and read back by converting them to the property's
 * type, with a fallback when the text is missing or cannot be converted. ClientHost must be set
 * before any property is used.
 */
using System;
using SolbeVex.Component.Client.AddIn.AddInViews.V1300;

namespace SolbeVex.MediaProxy.UI.Managers
{
    public class UIConfigurationManager
    {
        private const string AdvancedTabsPanelExpandedPropertyName = "MediaProxyAdvancedTabsPanelExpanded";
        private const string AdvancedTabsPanelHeightPropertyName = "MediaProxyAdvancedTabsPanelHeight";

        public ClientHostView ClientHost { get; set; }

        public bool AdvancedTabsPanelExpanded
        {
            get
            {
                bool value;
                if (LoadProperty(AdvancedTabsPanelExpandedPropertyName, out value))
                {
                    return value;
                }

                return false;
            }
            set
            {
                SaveProperty(AdvancedTabsPanelExpandedPropertyName, value.ToString());
            }
        }

        /// <summary>
        /// Falls back to 144 when nothing is stored or when the stored text, such as "abc", does
        /// not parse as a double.
        /// </summary>
        public double AdvancedTabsPanelHeight
        {
            get
            {
                double value;
                if (LoadProperty(AdvancedTabsPanelHeightPropertyName, out value))
                {
                    return value;
                }

                return 144;
            }

            set
            {
                SaveProperty(AdvancedTabsPanelHeightPropertyName, value.ToString());
            }
        }

        private string LoadProperty(string propertyName)
        {
            return ClientHost.LoadProperty(propertyName);
        }

        /// <summary>
        /// Returns false with default(T) for a missing property or for any failure, including a
        /// host exception or a conversion error. For example, stored "True" becomes true for bool,
        /// while "yes" throws inside Convert.ChangeType and yields false.
        /// </summary>
        private bool LoadProperty<T>(string propertyName, out T propertyValue)
        {
            try
            {
                string stringPropertyValue = LoadProperty(propertyName);
                if (stringPropertyValue == null)
                {
                    propertyValue = default(T);
                    return false;
                }

                propertyValue = (T) Convert.ChangeType(stringPropertyValue, typeof(T));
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
            ClientHost.SaveProperty(propertyName, value);
        }
    }
}
