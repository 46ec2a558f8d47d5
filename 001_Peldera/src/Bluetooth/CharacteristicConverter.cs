/*
 * Converts a Characteristic to and from JavaScriptSerializer dictionaries that hold the uuid text,
 * a numeric handle and a nested attribute list. Deserialize builds each nested attribute by
 * calling AttributeConverter directly on its inner dictionary, so the result does not depend on
 * which converters are registered with the serializer.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Collections.ObjectModel;

namespace Peldera.Bluetooth
{
    public class CharacteristicConverter : JavaScriptConverter
    {
        public override IEnumerable<Type> SupportedTypes
        {
            get
            {
                return new ReadOnlyCollection<Type>(
                    new List<Type>(new Type[] { typeof(Characteristic) }));
            }
        }

        public override IDictionary<string, object> Serialize(
            object obj, JavaScriptSerializer serializer)
        {
            Characteristic c = (Characteristic)obj;
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict["uuid"] = c._uuid.ToString();
            dict["handle"] = c._handle;
            // The "attributes" entry is filled by the serializer's ConvertToType as a
            // List<Attribute>, and Deserialize below reads it back as a sequence of dictionaries,
            // one per attribute.
            dict["attributes"] = serializer.ConvertToType<List<Attribute>>(c._attributes);
            return dict;
        }

        public override object Deserialize(
            IDictionary<string, object> dictionary, Type type, 
            JavaScriptSerializer serializer)
        {
            Characteristic c = new Characteristic();
            c._uuid = new Uuid((string)dictionary["uuid"]);
            // As in AttributeConverter, the handle must arrive as a boxed int in the range 0 to
            // 65535, or the cast or Convert.ToUInt16 throws.
            c._handle = Convert.ToUInt16((int)dictionary["handle"]);
            List<Attribute> attributes = new List<Attribute>();
            AttributeConverter converter = new AttributeConverter();
            // A missing "attributes" key throws KeyNotFoundException, and an empty list yields a
            // characteristic whose attribute list is empty rather than null.
            foreach (IDictionary<string, object> attribute in 
                (System.Collections.IEnumerable)dictionary["attributes"])
            {
                Attribute d = (Attribute)converter.Deserialize(
                    attribute, typeof(Attribute), serializer);
                attributes.Add(d);
            }
            c._attributes = attributes;
            return c;
        }
    }
}
