/*
 * Pairs a parsed JSON message, as a string-keyed dictionary, with its raw JSON text.
 */
namespace Peldera.Session {
public class JsonMessage {
    public System.Collections.Generic.Dictionary<string,object> message;
    public string jsonString;
}
}
