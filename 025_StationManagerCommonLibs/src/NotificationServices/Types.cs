using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace StationManagerCommonLibs.NotificationServices
{
    [Serializable]
    [GeneratedCode("System.Xml", "4.0.30319.233")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = "http://www.solbevex.com/streaming/provisioning/services/1.0/notificationManager")]
    public class notificationServiceRequest : INotifyPropertyChanged
    {
        private notificationInfo notificationField;

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)]
        public notificationInfo notification
        {
            get { return notificationField; }
            set
            {
                notificationField = value;
                RaisePropertyChanged("notification");
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler propertyChanged = PropertyChanged;
            if (propertyChanged != null)
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }

    [Serializable]
    [GeneratedCode("System.Xml", "4.0.30319.233")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(Namespace = "http://www.solbevex.com/streaming/provisioning/services/1.0/notificationManager")]
    public class notificationInfo : INotifyPropertyChanged
    {
        private byte[] attachmentField;

        private string eventLevelField;

        private long eventOccuredTimeField;

        private string eventTypeField;

        private string messageField;

        private string mountField;

        private string nodeIdField;

        private string nodeTypeField;

        private notificationInfoEntry[] propertiesField;

        private string stationField;

        [XmlElement(Form = XmlSchemaForm.Unqualified, DataType = "base64Binary", Order = 0)]
        public byte[] attachment
        {
            get { return attachmentField; }
            set
            {
                attachmentField = value;
                RaisePropertyChanged("attachment");
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 1)]
        public string eventLevel
        {
            get { return eventLevelField; }
            set
            {
                eventLevelField = value;
                RaisePropertyChanged("eventLevel");
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 2)]
        public long eventOccuredTime
        {
            get { return eventOccuredTimeField; }
            set
            {
                eventOccuredTimeField = value;
                RaisePropertyChanged("eventOccuredTime");
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 3)]
        public string eventType
        {
            get { return eventTypeField; }
            set
            {
                eventTypeField = value;
                RaisePropertyChanged("eventType");
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 4)]
        public string message
        {
            get { return messageField; }
            set
            {
                messageField = value;
                RaisePropertyChanged("message");
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 5)]
        public string mount
        {
            get { return mountField; }
            set
            {
                mountField = value;
                RaisePropertyChanged("mount");
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 6)]
        public string nodeId
        {
            get { return nodeIdField; }
            set
            {
                nodeIdField = value;
                RaisePropertyChanged("nodeId");
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 7)]
        public string nodeType
        {
            get { return nodeTypeField; }
            set
            {
                nodeTypeField = value;
                RaisePropertyChanged("nodeType");
            }
        }

        [XmlArray(Form = XmlSchemaForm.Unqualified, Order = 8)]
        [XmlArrayItem("entry", Form = XmlSchemaForm.Unqualified, IsNullable = false)]
        public notificationInfoEntry[] properties
        {
            get { return propertiesField; }
            set
            {
                propertiesField = value;
                RaisePropertyChanged("properties");
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 9)]
        public string station
        {
            get { return stationField; }
            set
            {
                stationField = value;
                RaisePropertyChanged("station");
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler propertyChanged = PropertyChanged;
            if (propertyChanged != null)
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }

    [Serializable]
    [GeneratedCode("System.Xml", "4.0.30319.233")]
    [DebuggerStepThrough]
    [DesignerCategory("code")]
    [XmlType(AnonymousType = true, Namespace = "http://www.solbevex.com/streaming/provisioning/services/1.0/notificationManager")]
    public class notificationInfoEntry : INotifyPropertyChanged
    {
        private string keyField;

        private string valueField;

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 0)]
        public string key
        {
            get { return keyField; }
            set
            {
                keyField = value;
                RaisePropertyChanged("key");
            }
        }

        [XmlElement(Form = XmlSchemaForm.Unqualified, Order = 1)]
        public string value
        {
            get { return valueField; }
            set
            {
                valueField = value;
                RaisePropertyChanged("value");
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler propertyChanged = PropertyChanged;
            if (propertyChanged != null)
                propertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
