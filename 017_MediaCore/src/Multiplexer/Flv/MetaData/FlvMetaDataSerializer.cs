/*
 * Encodes metadata values as big-endian bytes. The public Serialize writes the metadata name, then
 * each value, as a type marker followed by its data, choosing the encoding by the value's runtime
 * type. Objects, typed objects, associative arrays and ArrayLists are recorded in referenceList
 * the first time they are written. A later occurrence of the same instance is written as a
 * reference marker and its 16-bit index instead. That list is never cleared, so one serializer
 * instance keeps numbering references across every call made on it.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Text;
using System.Xml;
using SolbeVex.Common;
using SolbeVex.Common.Collections;
using SolbeVex.Common.IO;
using SolbeVex.Common.Marshalling;

namespace MediaCore.Multiplexer.Flv.MetaData
{
    public class FlvMetaDataSerializer
    {
        #region Public methods
        public byte[] Serialize(FlvMetaData metaData)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The bytes are taken from the stream only after the writer's block ends;
                // MemoryStream.ToArray works even after the stream has been closed.
                using (EndianBinaryWriter writer = new EndianBinaryWriter(EndianBitConverter.Big, stream))
                {
                    Serialize(metaData.Name, writer);
                    foreach (object metaDataObject in metaData.MetaDataObjects)
                    {
                        Serialize(metaDataObject, writer);
                    }
                }

                return stream.ToArray();
            }
        }
        #endregion

        #region Private methods
        private void Serialize(object metaDataObject, EndianBinaryWriter writer)
        {
            if (metaDataObject == null)
            {
                writer.Write((byte)FlvMetaDataMarker.Null);
                return;
            }

            // Numeric values are tested before any other type and are always widened to an 8-byte
            // double, so an int 5 and a float 5 give the same bytes.
            if (Utilities.IsNumeric(metaDataObject))
            {
                writer.Write((byte)FlvMetaDataMarker.Number);
                writer.Write(Convert.ToDouble(metaDataObject));
                return;
            }

            if (metaDataObject is bool)
            {
                writer.Write((byte)FlvMetaDataMarker.Boolean);
                writer.Write((bool) metaDataObject);
                return;
            }

            if (metaDataObject is string)
            {
                string stringValue = (string) metaDataObject;
                byte[] stringValueBuffer = Encoding.UTF8.GetBytes(stringValue);

                // The length counts UTF-8 bytes, not characters. "abc" writes the String marker,
                // 00 03 and three bytes, while a 70000-byte value takes the LongString marker and
                // the 32-bit length 00 01 11 70.
                if (stringValueBuffer.Length <= ushort.MaxValue)
                {
                    writer.Write((byte)FlvMetaDataMarker.String);
                    writer.Write((ushort) stringValueBuffer.Length);
                }
                else
                {
                    writer.Write((byte)FlvMetaDataMarker.LongString);
                    writer.Write((uint) stringValueBuffer.Length);
                }

                writer.Write(stringValueBuffer);
                return;
            }

            if (metaDataObject is DateTime)
            {
                writer.Write((byte)FlvMetaDataMarker.Date);
                // The date is written as milliseconds since the Unix epoch in a double, followed
                // by a 16-bit zero.
                writer.Write((double)UnixDateTime.Convert((DateTime) metaDataObject).TotalMilliseconds);
                writer.Write((ushort) 0);
                return;
            }

            if (metaDataObject is FlvAnonymousObject)
            {
                // FindReference both looks up and registers the object. It runs before the
                // properties are written, so an object that contains itself is written once, and
                // its nested occurrence becomes a reference.
                int referenceIndex = FindReference(metaDataObject);
                if (referenceIndex >= 0)
                {
                    // For example, writing A, then B, then A again gives A index 0 and B index 1,
                    // and the third write emits a Reference marker followed by 00 00.
                    writer.Write((byte)FlvMetaDataMarker.Reference);
                    writer.Write((ushort)referenceIndex);
                    return;
                }

                FlvAnonymousObject anonymousObject = (FlvAnonymousObject) metaDataObject;
                writer.Write((byte)FlvMetaDataMarker.Object);
                SerializeObjectProperties(anonymousObject.Properties, writer);
                return;
            }

            if (metaDataObject is FlvTypedObject)
            {
                int referenceIndex = FindReference(metaDataObject);
                if (referenceIndex >= 0)
                {
                    writer.Write((byte)FlvMetaDataMarker.Reference);
                    writer.Write((ushort)referenceIndex);
                    return;
                }

                FlvTypedObject typedObject = (FlvTypedObject) metaDataObject;
                writer.Write((byte)FlvMetaDataMarker.TypedObject);
                // The name length counts the bytes the writer encodes, so non-ASCII names agree.
                writer.Write((ushort) writer.Encoding.GetByteCount(typedObject.Name));
                writer.Write(typedObject.Name);
                SerializeObjectProperties(typedObject.Properties, writer);
                return;
            }

            if (metaDataObject is FlvAssociativeArray)
            {
                int referenceIndex = FindReference(metaDataObject);
                if (referenceIndex >= 0)
                {
                    writer.Write((byte)FlvMetaDataMarker.Reference);
                    writer.Write((ushort)referenceIndex);
                    return;
                }

                FlvAssociativeArray associativeArray = (FlvAssociativeArray) metaDataObject;
                writer.Write((byte)FlvMetaDataMarker.EcmaArray);
                writer.Write((uint) associativeArray.Properties.Count);
                SerializeObjectProperties(associativeArray.Properties, writer);
                return;
            }

            if (metaDataObject is ArrayList)
            {
                int referenceIndex = FindReference(metaDataObject);
                if (referenceIndex >= 0)
                {
                    writer.Write((byte)FlvMetaDataMarker.Reference);
                    writer.Write((ushort)referenceIndex);
                    return;
                }

                ArrayList list = (ArrayList) metaDataObject;
                // A strict array writes its element count and then each element, with no end
                // marker; nested elements follow the same rules, references included.
                writer.Write((byte)FlvMetaDataMarker.StrictArray);
                writer.Write((uint) list.Count);
                foreach (object metaObject in list)
                {
                    Serialize(metaObject, writer);
                }
            }
            else if (metaDataObject is XmlDocument)
            {
                // XML is not a reference candidate; like a long string, its UTF-8 text follows a
                // 32-bit length.
                writer.Write((byte)FlvMetaDataMarker.XmlDocument);
                XmlDocument document = (XmlDocument) metaDataObject;
                byte[] xmlBytes = Encoding.UTF8.GetBytes(document.OuterXml);
                writer.Write((uint)xmlBytes.Length);
                writer.Write(xmlBytes);
            }
            else
            {
                // Any other runtime type stops serialization with an ArgumentException naming that
                // type; bytes already written stay in the writer.
                throw new ArgumentException("Provided MetaDataObject type is not supported: " + metaDataObject.GetType().Name);
            }
        }

        /// <summary>
        /// Compares by instance identity, because == on object is reference equality, so two equal
        /// but separate objects get separate entries. An unseen object is appended and -1 is
        /// returned, which makes its index the list's count before the call.
        /// </summary>
        private int FindReference(object metaDataObject)
        {
            for (int i = 0; i < this.referenceList.Count; i++)
            {
                if (metaDataObject == this.referenceList[i])
                {
                    return i;
                }
            }

            this.referenceList.Add(metaDataObject);
            return -1;
        }

        private void SerializeObjectProperties(KeyValueQueue<object> properties, EndianBinaryWriter writer)
        {
            // Each pair is written as the key's byte length, the key, then the value, which may
            // itself be an object, an array or a reference.
            foreach (KeyValuePair<string, object> pair in properties)
            {
                // The key length counts the bytes the writer encodes, not characters.
                writer.Write((ushort)writer.Encoding.GetByteCount(pair.Key));
                writer.Write(pair.Key);
                Serialize(pair.Value, writer);
            }

            // A zero-length key followed by the ObjectEnd marker ends the list, so an empty
            // collection writes only these three bytes.
            writer.Write((ushort)0);
            writer.Write((byte)FlvMetaDataMarker.ObjectEnd);
        }
        #endregion

        #region Class variables
        /// <summary>
        /// Shared by every Serialize call on this instance; a reference index is a position in this
        /// list.
        /// </summary>
        private readonly List<object> referenceList = new List<object>();
        #endregion
    }
}
