/*
 * Accepts a received JSON stop proof only if both it and the saved proof are objects with exactly
 * five properties, whose five named fields have the required type and equal values.
 */
using System;
using Newtonsoft.Json.Linq;

namespace PririVio.Licensing
{
    internal static class PririVioStopProof
    {
        internal static bool Matches(JToken received, JToken saved)
        {
            var a = received as JObject;
            var b = saved as JObject;
            // A non-object on either side, or any extra property, fails before any field is
            // compared.
            if (a == null || b == null || a.Count != 5 || b.Count != 5) return false;
            return Field(a, b, "contract", JTokenType.String)
                && Field(a, b, "affected_session_id", JTokenType.String)
                && Field(a, b, "activation_generation", JTokenType.Integer)
                && Field(a, b, "runtime_allowed", JTokenType.Boolean)
                && Field(a, b, "stop_persisted", JTokenType.Boolean);
        }
        private static bool Field(JObject actual, JObject expected, string name, JTokenType type)
        {
            JToken av = actual[name];
            JToken ev = expected[name];
            // Checking the type on both sides keeps an integer 1 from matching a string "1" or a
            // float 1.0.
            return av != null && ev != null && av.Type == type && ev.Type == type && JToken.DeepEquals(av, ev);
        }
    }
}
