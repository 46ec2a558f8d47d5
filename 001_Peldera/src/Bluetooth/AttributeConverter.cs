/*
 * Converts an Attribute to and from the dictionary form used by JavaScriptSerializer, with the
 * uuid stored as its string text and the handle as a number. Serialize reads the fields directly,
 * and Deserialize rebuilds the object through the Attribute constructor.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Collections.ObjectModel;

namespace Peldera.Bluetooth
{
    public class AttributeConverter : JavaScriptConverter
    {
        public override IEnumerable<Type> SupportedTypes
        {
            get { return new ReadOnlyCollection<Type>(
                new List<Type>(new Type[] { typeof(Attribute) }));
            }
        }

        public override IDictionary<string, object> Serialize(
            object obj, JavaScriptSerializer serializer)
        {
            Attribute a = (Attribute)obj;
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict["uuid"] = a._uuid.ToString();
            dict["handle"] = a._handle;
            return dict;
        }

        public override object Deserialize(
            IDictionary<string, object> dictionary, Type type, 
            JavaScriptSerializer serializer)
        {
            Uuid uuid = new Uuid((string)dictionary["uuid"]);
            // The handle must come back as a boxed int, because the cast fails for any other
            // numeric type, and Convert.ToUInt16 throws OverflowException outside 0 to 65535.
            ushort handle = Convert.ToUInt16((int)dictionary["handle"]);
            return new Attribute(uuid, handle);
        }
    }
}
