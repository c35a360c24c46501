/*
 * Holds a keyed property collection that FlvMetaDataSerializer writes as an ECMA array: a 32-bit
 * property count, the pairs, then an end marker. The second constructor keeps the given queue
 * itself.
 */
using SolbeVex.Common;
using SolbeVex.Common.Collections;

namespace MediaCore.Multiplexer.Flv.MetaData
{
    public class FlvAssociativeArray
    {
        #region Public variables
        public KeyValueQueue<object> Properties;
        #endregion

        #region Constructors
        public FlvAssociativeArray()
        {
            this.Properties = new KeyValueQueue<object>();
        }

        public FlvAssociativeArray(KeyValueQueue<object> properties)
        {
            this.Properties = properties;
        }
        #endregion
    }
}
