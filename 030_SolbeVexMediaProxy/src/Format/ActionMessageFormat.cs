/*
 * Reads and writes big-endian AMF0 value sequences and prints them as text. Reading maps markers
 * to CLR values: numbers to double, strings, DateTime, AnonymousObject, TypedObject,
 * AssociativeArray, ArrayList and XmlDocument. Writing turns those types back into markers. Both
 * directions share one reference list, which holds complex values in the order they are first met
 * so that a Reference marker's index can be resolved or emitted. The list and the done and
 * objectEnd flags are instance state, so one instance must not run two reads or writes at the same
 * time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

using SolbeVex.Common;
using SolbeVex.Common.Collections;
using SolbeVex.Common.IO;
using SolbeVex.Common.Marshalling;

namespace SolbeVex.MediaProxy.Format
{
   public class ActionMessageFormat
   {
      /// <summary>
      /// Complex values in first-seen order; an AMF0 Reference marker carries an index into this
      /// list.
      /// </summary>
      private readonly ArrayList referenceList;
      /// <summary>
      /// Set once the reader hits end of stream; this stops both the top-level loop and
      /// strict-array loops.
      /// </summary>
      private bool done;
      /// <summary>
      /// Set by an ObjectEnd marker so that GetObjectProperties knows the current property list has
      /// closed.
      /// </summary>
      private bool objectEnd;

      public ActionMessageFormat()
      {
         referenceList = new ArrayList();
      }

      #region Read
      /// <summary>
      /// Decodes a whole byte array; the result holds every value up to end of data, in stream
      /// order.
      /// </summary>
      public ArrayList GetValueTypes(byte[] data)
      {
         using (MemoryStream stream = new MemoryStream(data))
            return GetValueTypes(stream);
      }

      public ArrayList GetValueTypes(Stream stream)
      {
         using (EndianBinaryReader reader = new EndianBinaryReader(EndianBitConverter.Big, stream))
         {
            ArrayList values = new ArrayList();
            // Resetting here makes reference indices count from the start of each message.
            referenceList.Clear();
            done = false;

            object obj = GetValueType(reader);
            // The null returned at end of stream is not added, so an empty input gives an empty
            // list.
            while (!done)
            {
               values.Add(obj);
               obj = GetValueType(reader);
            }

            return values;
         }
      }

      /// <summary>
      /// Reads one marker and its body, recursing for nested values; it returns null for end of
      /// stream, ObjectEnd, an index past the list, and any marker in range that has no case.
      /// </summary>
      private object GetValueType(EndianBinaryReader reader)
      {
         object value = null;
         int type = reader.Read();

         if (type < 0)
         {
            done = true;
            return null;
         }

         // Marker values above AvmPlusObject have no meaning here, so decoding stops with the
         // stream position of the bad byte.
         if (type > (int)Marker.AvmPlusObject)
            throw new FormatException(string.Format("Unknown AMF0 marker read at {0}: {1}", reader.BaseStream.Position, type));

         Marker marker = (Marker)type;
         switch (marker)
         {
            case Marker.String:
               // A String carries a 16-bit length and a LongString a 32-bit length.
               value = reader.ReadString(reader.ReadUInt16());
               break;

            case Marker.LongString:
               value = reader.ReadString((int)reader.ReadUInt32());
               break;

            case Marker.Number:
               value = reader.ReadDouble();
               break;

            case Marker.Boolean:
               value = reader.ReadBoolean();
               break;

            case Marker.Date:
               // The date is a double of milliseconds since the Unix epoch; the fractional part is
               // dropped and the 16-bit timezone that follows is read and ignored.
               double dateOffsetMilliseconds = reader.ReadDouble();
               reader.ReadInt16();                                                  // timezone
               value = UnixDateTime.Convert((long)dateOffsetMilliseconds, UnixDateTimeUnit.Millisecond).DateTime;
               break;

            case Marker.Object:
               AnonymousObject obj = new AnonymousObject();
               // Added before its properties are read so that nested references see it at the same
               // index the writer gave it.
               referenceList.Add(obj);
               obj.Properties = GetObjectProperties(reader);
               value = obj;
               break;

            case Marker.TypedObject:
               TypedObject typed = new TypedObject();
               referenceList.Add(typed);
               typed.Name = reader.ReadString(reader.ReadUInt16());
               typed.Properties = GetObjectProperties(reader);
               value = typed;
               break;

            case Marker.EcmaArray:
               AssociativeArray array = new AssociativeArray();
               referenceList.Add(array);
               // The count is skipped because the properties run until an ObjectEnd marker, like
               // an anonymous object.
               reader.ReadUInt32();                                                 // numberOfElements
               array.Properties = GetObjectProperties(reader);
               value = array;
               break;

            case Marker.StrictArray:
               uint elements = reader.ReadUInt32();
               ArrayList list = new ArrayList();
               referenceList.Add(list);
               // Stops early at end of stream, so a truncated array keeps the elements read so
               // far.
               while (elements-- > 0 && !done)
                  list.Add(GetValueType(reader));
               value = list;
               break;

            case Marker.ObjectEnd:
               objectEnd = true;
               break;

            case Marker.Reference:
               int reference = reader.ReadUInt16();
               // An index that is not yet in the list leaves value null instead of throwing.
               if (reference < referenceList.Count)
                  value = referenceList[reference];
               break;

            case Marker.XmlDocument:
               XmlDocument document = new XmlDocument();
               // With no resolver, LoadXml does not fetch external DTDs or entities named in the
               // embedded XML.
               document.XmlResolver = null;
               document.LoadXml(reader.ReadString((int)reader.ReadUInt32()));
               value = document;
               break;
         }

         return value;
      }

      /// <summary>
      /// Reads key/value pairs until ObjectEnd; the terminator is an empty key followed by the
      /// ObjectEnd marker, so the key read before it is thrown away.
      /// </summary>
      private KeyValueQueue<object> GetObjectProperties(EndianBinaryReader reader)
      {
         KeyValueQueue<object> properties = new KeyValueQueue<object>();
         // Nested objects call this recursively and share the flag, so it is cleared on entry and
         // again on exit to keep an inner ObjectEnd from ending the outer loop.
         objectEnd = false;

         string key = reader.ReadString(reader.ReadUInt16());
         object value = GetValueType(reader);
         while (!objectEnd)
         {
            properties.Add(key, value);
            key = reader.ReadString(reader.ReadUInt16());
            value = GetValueType(reader);
         }
         objectEnd = false;
         return properties;
      }
      #endregion

      #region Write
      /// <summary>
      /// The MemoryStream wraps the given array at a fixed size, so output longer than data throws
      /// instead of growing the buffer.
      /// </summary>
      public void WriteValueTypes(ArrayList types, byte[] data)
      {
         using (MemoryStream stream = new MemoryStream(data))
            WriteValueTypes(types, stream);
      }

      public void WriteValueTypes(ArrayList types, Stream stream)
      {
         // Cleared before each write so that reference indices match what GetValueTypes will build
         // when it reads this output.
         referenceList.Clear();
         using (EndianBinaryWriter writer = new EndianBinaryWriter(EndianBitConverter.Big, stream))
            foreach (object type in types)
               WriteValueType(type, writer);
      }

      public byte[] WriteValueTypes(ArrayList types)
      {
         // MemoryStream.ToArray still works after the stream is closed, so the bytes can be
         // returned whether or not disposing the writer closes it.
         using (MemoryStream stream = new MemoryStream())
         {
            WriteValueTypes(types, stream);
            return stream.ToArray();
         }
      }

      /// <summary>
      /// Picks the marker from the runtime type, in the order of these checks; a value of any
      /// unmatched type is written as Undefined.
      /// </summary>
      private void WriteValueType(object obj, EndianBinaryWriter writer)
      {
         if (obj == null)
            writer.Write((byte)Marker.Null);
         else if (Utilities.IsNumeric(obj))
         {
            writer.Write((byte)Marker.Number);
            // Every numeric type is widened to an AMF0 double.
            writer.Write(Convert.ToDouble(obj));
         }
         else if (obj is bool)
         {
            writer.Write((byte)Marker.Boolean);
            writer.Write((bool)obj);
         }
         else if (obj is string)
         {
            string s = (string)obj;
            byte[] utf8Bytes = Encoding.UTF8.GetBytes(s);
            // The threshold is on UTF-8 bytes, not characters; a 70,000-byte string takes the
            // LongString marker with a 4-byte length.
            if (utf8Bytes.Length > 0xFFFF)
            {
               writer.Write((byte)Marker.LongString);
               writer.Write((uint)utf8Bytes.Length);
            }
            else
            {
               writer.Write((byte)Marker.String);
               writer.Write((ushort)utf8Bytes.Length);
            }
            writer.Write(utf8Bytes);
         }
         else if (obj is DateTime)
         {
            writer.Write((byte)Marker.Date);
            // Written as milliseconds since the Unix epoch, followed by a zero timezone.
            writer.Write((double)UnixDateTime.Convert((DateTime)obj).TotalMilliseconds);
            writer.Write((ushort)0);                   // timezone
         }
         else if (obj is AnonymousObject)
         {
            // FindReference also records a first-seen object, so a second appearance of the same
            // instance is written as a 2-byte Reference index.
            int reference = FindReference(obj);
            if (reference >= 0)
            {
               writer.Write((byte)Marker.Reference);
               writer.Write((ushort)reference);
               return;
            }
            AnonymousObject anonymous = (AnonymousObject)obj;
            writer.Write((byte)Marker.Object);
            WriteObjectProperties(anonymous.Properties, writer);
         }
         else if (obj is TypedObject)
         {
            int reference = FindReference(obj);
            if (reference >= 0)
            {
               writer.Write((byte)Marker.Reference);
               writer.Write((ushort)reference);
               return;
            }
            TypedObject typed = (TypedObject)obj;
            writer.Write((byte)Marker.TypedObject);
            writer.Write((ushort)typed.Name.Length);
            writer.Write(typed.Name);
            WriteObjectProperties(typed.Properties, writer);
         }
         else if (obj is AssociativeArray)
         {
            int reference = FindReference(obj);
            if (reference >= 0)
            {
               writer.Write((byte)Marker.Reference);
               writer.Write((ushort)reference);
               return;
            }
            AssociativeArray array = (AssociativeArray)obj;
            writer.Write((byte)Marker.EcmaArray);
            // The element count is written even though the reader skips it.
            writer.Write((uint)array.Properties.Count);
            WriteObjectProperties(array.Properties, writer);
         }
         else if (obj is ArrayList)
         {
            int reference = FindReference(obj);
            if (reference >= 0)
            {
               writer.Write((byte)Marker.Reference);
               writer.Write((ushort)reference);
               return;
            }
            ArrayList array = (ArrayList)obj;
            writer.Write((byte)Marker.StrictArray);
            // The elements follow the count directly and have no end marker.
            writer.Write((uint)array.Count);
            foreach (object o in array)
               WriteValueType(o, writer);
         }
         else if (obj is XmlDocument)
         {
            writer.Write((byte)Marker.XmlDocument);
            XmlDocument document = (XmlDocument)obj;
            byte[] xmlBytes = Encoding.UTF8.GetBytes(document.OuterXml);
            writer.Write((uint)xmlBytes.Length);
            writer.Write(xmlBytes);
         }
         else
            writer.Write((byte)Marker.Undefined);
      }

      /// <summary>
      /// Searches by reference identity, not value equality; when the object is missing it is
      /// appended and -1 is returned, so the next call with it finds an index.
      /// </summary>
      private int FindReference(object obj)
      {
         for (int i = 0; i < referenceList.Count; i++)
            if (obj == referenceList[i])
               return i;

         referenceList.Add(obj);
         return -1;
      }

      private void WriteObjectProperties(KeyValueQueue<object> properties, EndianBinaryWriter writer)
      {
         foreach (KeyValuePair<string, object> kv in properties)
         {
            writer.Write((ushort)kv.Key.Length);
            writer.Write(kv.Key);
            WriteValueType(kv.Value, writer);
         }
         // An empty key then ObjectEnd closes the property list, which is the terminator
         // GetObjectProperties expects.
         writer.Write((ushort)0);
         writer.Write((byte)Marker.ObjectEnd);
      }
      #endregion

      #region To String
      /// <summary>
      /// Prints one line per top-level value, with nested objects and arrays wrapped in bracketed
      /// begin and end tags.
      /// </summary>
      public string ToString(ArrayList types)
      {
         StringBuilder builder = new StringBuilder();
         foreach (object obj in types)
            builder.AppendLine(ValueTypeToString(obj));
         return builder.ToString();
      }

      private string ValueTypeToString(object obj)
      {
         if (obj is double)
            return string.Format("{0} [{1}]", (double)obj, "Double");
         if (obj is bool)
            return string.Format("{0} [{1}]", (bool)obj, "Boolean");
         if (obj is string)
            return string.Format("{0} [{1}]", (string)obj, "String");
         if (obj is DateTime)
            return string.Format("{0} [{1}]", (DateTime)obj, "DateTime");
         if (obj is AnonymousObject)
         {
            AnonymousObject anonymous = (AnonymousObject)obj;
            StringBuilder anonymousBuilder = new StringBuilder();
            anonymousBuilder.AppendLine("[AnonymousObject]");
            anonymousBuilder.Append(ObjectPropertiesToString(anonymous.Properties));
            anonymousBuilder.Append("[/AnonymousObject]");
            return anonymousBuilder.ToString();
         }
         if (obj is TypedObject)
         {
            TypedObject typed = (TypedObject)obj;
            StringBuilder typedBuilder = new StringBuilder();
            typedBuilder.AppendLine(typed.Name + " [TypedObject]");
            typedBuilder.Append(ObjectPropertiesToString(typed.Properties));
            typedBuilder.Append("[/TypedObject]");
            return typedBuilder.ToString();
         }
         if (obj is AssociativeArray)
         {
            AssociativeArray array = (AssociativeArray)obj;
            StringBuilder arrayBuilder = new StringBuilder();
            arrayBuilder.AppendLine("[AssociativeArray]");
            arrayBuilder.Append(ObjectPropertiesToString(array.Properties));
            arrayBuilder.Append("[/AssociativeArray]");
            return arrayBuilder.ToString();
         }
         if (obj is ArrayList)
         {
            StringBuilder arrayBuilder = new StringBuilder();
            arrayBuilder.AppendLine("[Array]");
            foreach (object o in (ArrayList)obj)
               arrayBuilder.AppendLine(ValueTypeToString(o));
            arrayBuilder.Append("[/Array]");
            return arrayBuilder.ToString();
         }
         if (obj is XmlDocument)
         {
            StringBuilder xmlBuilder = new StringBuilder();
            xmlBuilder.AppendLine("[XmlDocument]");
            xmlBuilder.AppendLine(obj.ToString());
            xmlBuilder.Append("[/XmlDocument]");
            return xmlBuilder.ToString();
         }
         // Only types that GetValueTypes produces get a label; null and every other type print as
         // "null [null]".
         return string.Format("null [null]");
      }

      private string ObjectPropertiesToString(KeyValueQueue<object> properties)
      {
         StringBuilder builder = new StringBuilder();
         foreach (KeyValuePair<string, object> kv in properties)
         {
            builder.Append(kv.Key + " = ");
            builder.AppendLine(ValueTypeToString(kv.Value));
         }
         return builder.ToString();
      }
      #endregion
   }
}
