/*
 * Converts a Service to and from JavaScriptSerializer dictionaries that hold the uuid text, the
 * start and end handles, and a nested characteristic list. Deserialize rebuilds the whole tree by
 * calling CharacteristicConverter directly, which in turn calls AttributeConverter for each
 * attribute. The three converters therefore nest service, characteristic and attribute in that
 * order, and each level expects the same dictionary keys that its Serialize writes.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Collections.ObjectModel;

namespace Peldera.Bluetooth
{
    public class ServiceConverter : JavaScriptConverter
    {
        public override IEnumerable<Type> SupportedTypes
        {
            get
            {
                return new ReadOnlyCollection<Type>(
                    new List<Type>(new Type[] { typeof(Service) }));
            }
        }

        public override IDictionary<string, object> Serialize(
            object obj, JavaScriptSerializer serializer)
        {
            Service service = (Service)obj;
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict["uuid"] = service._uuid.ToString();
            dict["start"] = service._start;
            dict["end"] = service._end;
            // The characteristics are stored under "characteristics" as a List<Characteristic>
            // from ConvertToType, and Deserialize below reads that entry back as dictionaries, one
            // per characteristic.
            dict["characteristics"] = serializer.ConvertToType<List<Characteristic>>(
                service._characteristics);
            return dict;
        }

        public override object Deserialize(
            IDictionary<string, object> dictionary, Type type,
            JavaScriptSerializer serializer)
        {
            Service service = new Service();
            service._uuid = new Uuid((string)dictionary["uuid"]);
            // Start and end must each arrive as a boxed int within 0 to 65535, or the cast or
            // Convert.ToUInt16 throws, and the two values are read independently of each other.
            service._start = Convert.ToUInt16((int)dictionary["start"]);
            service._end = Convert.ToUInt16((int)dictionary["end"]);
            List<Characteristic> characteristics = new List<Characteristic>();
            CharacteristicConverter converter = new CharacteristicConverter();
            // Every entry must be a dictionary for the foreach cast to succeed, and an empty list
            // gives a service with an empty characteristic list rather than null.
            foreach (IDictionary<string, object> characteristic in
                (System.Collections.IEnumerable)dictionary["characteristics"])
            {
                Characteristic c = (Characteristic)converter.Deserialize(
                    characteristic, typeof(Characteristic), serializer);
                characteristics.Add(c);
            }
            service._characteristics = characteristics;
            return service;
        }
    }
}
