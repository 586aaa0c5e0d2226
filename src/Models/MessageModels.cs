/*
 * Field names match the broker's JSON keys, so each message maps field for field. SendMessageModel
 * carries a command and its string parameters to one machine, ReceiveMessageModel unpacks an
 * incoming one, and the static Get*Param helpers read typed values from the parameters, with a
 * default for anything missing or unparsable.
 */
using System;
using System.Collections.Generic;

namespace CalvaBex.Viewer
{
    /// <summary>
    /// The broker's JSON messages, with the field names it uses. ViewerService tries error, host
    /// list and command in that order, and each isValid() needs a field the others do not have.
    /// </summary>
    public class SendMessageModel
    {
        public string message_type;
        public string to_machine_id;
        public string to_username;
        public MessageDetails message_details;
    }

    public class MessageDetails
    {
        public string command;
        /// <summary>
        /// The @ is needed because params is a C# keyword; the JSON key stays params.
        /// </summary>
        public Dictionary<string, string> @params;

        public void Set(string command, Dictionary<string, string> parameters)
        {
            this.command = command;
            this.@params = parameters;
        }
    }

    public class ReceiveMessageModel
    {
        public string message_type;
        public string from_machine_id;
        public MessageDetails message_details;

        public bool isValid()
        {
            return message_details != null && !String.IsNullOrEmpty(message_details.command);
        }

        /// <summary>
        /// Call isValid() first: with no message_details this throws NullReferenceException.
        /// </summary>
        public string getCommand()
        {
            return message_details.command;
        }

        public Dictionary<string, string> getParams()
        {
            // Missing params become an empty dictionary, so lookups need no null check; entries
            // added to it are not kept in the message.
            return message_details.@params ?? new Dictionary<string, string>();
        }

        public static string GetStringParam(Dictionary<string, string> fields, string key)
        {
            string value;
            return fields.TryGetValue(key, out value) ? value : null;
        }

        public static bool GetBoolParam(Dictionary<string, string> fields, string key, bool defaultValue)
        {
            bool value;
            // A missing key passes null to TryParse, which fails: with default true, an absent
            // value gives true, and so does "yes"; "False" parses to false.
            return bool.TryParse(GetStringParam(fields, key), out value) ? value : defaultValue;
        }

        public static int GetIntParam(Dictionary<string, string> fields, string key, int defaultValue)
        {
            int value;
            // Only whole numbers parse: "5" gives 5, while "3.5" or a missing key gives
            // defaultValue.
            return int.TryParse(GetStringParam(fields, key), out value) ? value : defaultValue;
        }
    }

    public class ErrorMessageModel
    {
        public string error_code;
        public string error_message;

        public bool isValid()
        {
            return !String.IsNullOrEmpty(error_code);
        }

        /// <summary>
        /// The codes are HTTP status codes: 400 and above are errors.
        /// </summary>
        public bool isError()
        {
            int code;
            // "406" gives true, "200" gives false and a non-numeric code gives false; a "200" code
            // still passes isValid().
            return int.TryParse(error_code, out code) && code >= 400;
        }
    }

    public class HostMachineModel
    {
        public List<HostDetail> host_details;

        public bool isValid()
        {
            // An empty host_details list is valid and means there are no hosts.
            return host_details != null;
        }
    }

    /// <summary>
    /// host_os "1" is Windows; host_status "0" offline, "1" online, "2" deleted. Sorted by name.
    /// </summary>
    public class HostDetail : IComparable<HostDetail>
    {
        public string machine_id;
        public string host_name;
        public string host_os;
        public string host_status;

        public int CompareTo(HostDetail other)
        {
            // Names are compared without regard to case, then machine_id is compared ordinally, so
            // "host1" and "HOST1" are ordered by id; a null name sorts first.
            int byName = String.Compare(host_name, other.host_name, StringComparison.OrdinalIgnoreCase);
            return byName != 0 ? byName : String.CompareOrdinal(machine_id, other.machine_id);
        }
    }
}
