/*
 * Points the licensing entry in installer settings at the processor's licensing web page.
 * WithProcessorAddress rebuilds the first attribute whose ParameterId is "PririVioLicensing" in a
 * new list, putting the URL in its description and default value, and keeps every other entry as
 * is.
 */
using System;
using System.Collections.Generic;
using Crestron.RAD.Common;

namespace GALTENEX
{
    internal static class InstallerLicensingSettings
    {
        /// <summary>
        /// Returns a copy of the list in which the first "PririVioLicensing" attribute is replaced.
        /// The caller's list is left unchanged.
        /// </summary>
        internal static List<UserAttribute> WithProcessorAddress(List<UserAttribute> attributes,
            string processorIp)
        {
            List<UserAttribute> result = new List<UserAttribute>(attributes);
            for (int i = 0; i < result.Count; i++)
            {
                UserAttribute attribute = result[i];
                if (attribute.ParameterId != "PririVioLicensing") continue;
                string url = string.IsNullOrWhiteSpace(processorIp) ? string.Empty
                    : "http://" + processorIp + ":48191/Licensing";
                result[i] = new UserAttribute
                {
                    TypeName = attribute.TypeName,
                    ParameterId = attribute.ParameterId,
                    Label = attribute.Label,
                    Description = attribute.Description + (url.Length == 0
                        ? " Processor IP is not available yet; reopen Installer Settings once the processor is on the network."
                        : " " + url),
                    Persistent = attribute.Persistent,
                    RequiredForConnection = attribute.RequiredForConnection,
                    Data = new UserAttributeData
                    {
                        DataType = "String",
                        Mask = string.Empty,
                        DefaultValue = url,
                        DefaultValueLabel = "Open licensing page"
                    }
                };
                // Stops at the first match; if none matches, the result holds the same entries as
                // the input.
                break;
            }
            return result;
        }
    }
}
