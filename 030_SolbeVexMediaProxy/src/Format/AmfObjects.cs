/*
 * Holders for AMF0 complex values built and consumed by ActionMessageFormat: a named typed object,
 * an anonymous object and an associative array. Each keeps its properties as an ordered key/value
 * queue, and the AMF0 writer relies on that order.
 */
using SolbeVex.Common.Collections;

namespace SolbeVex.MediaProxy.Format
{
   public class TypedObject
   {
      public string Name;
      public KeyValueQueue<object> Properties;

      public TypedObject() { }

      public TypedObject(string name, KeyValueQueue<object> properties)
      {
         Name = name;
         Properties = properties;
      }
   }

   public class AnonymousObject
   {
      public KeyValueQueue<object> Properties;

      public AnonymousObject() { }

      public AnonymousObject(KeyValueQueue<object> properties)
      {
         Properties = properties;
      }
   }

   public class AssociativeArray
   {
      public KeyValueQueue<object> Properties;

      public AssociativeArray() { }

      public AssociativeArray(KeyValueQueue<object> properties)
      {
         Properties = properties;
      }
   }
}
