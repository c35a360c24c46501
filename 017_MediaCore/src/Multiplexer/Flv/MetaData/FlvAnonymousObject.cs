/*
 * Holds a keyed property collection that FlvMetaDataSerializer writes as an object: a marker, each
 * key and value, then an end marker. The second constructor keeps the given queue itself.
 */
using SolbeVex.Common;
using SolbeVex.Common.Collections;

namespace MediaCore.Multiplexer.Flv.MetaData
{
    public class FlvAnonymousObject
    {
        #region Public variables
        public KeyValueQueue<object> Properties;
        #endregion

        #region Constructors
        public FlvAnonymousObject()
        {
            this.Properties = new KeyValueQueue<object>();
        }

        public FlvAnonymousObject(KeyValueQueue<object> properties)
        {
            this.Properties = properties;
        }
        #endregion
    }
}
