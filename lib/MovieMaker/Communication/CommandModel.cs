using System.Collections.Generic;
using MovieMaker.Models.Interfaces;
using MovieMaker.Models.JsonModels;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MovieMaker.Communication
{
    /// <summary>
    /// A command for the engine: one command with its content, or a list of actions. ToString
    /// gives the JSON that is sent.
    /// </summary>
    public class CommandModel
    {
        public MovieCommand Command { get; set; }

        public object Content { get; set; }

        /// <summary>
        /// The engine answers only when the command has been carried out.
        /// </summary>
        public bool IsSync { get; set; }

        public bool IsPlayControl { get; set; }

        public bool IsBatchUpdate { get; set; }

        public bool IsTimeControl { get; set; }

        public List<IAction> Actions { get; set; } = new List<IAction>();

        public void Add(MovieCommand command, object content)
        {
            Actions.Add(new JsonActionBase(command, content));
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, new StringEnumConverter());
        }
    }

    public static class ResultExtensions
    {
        /// <summary>
        /// Reads the engine's reply: "true", or a JSON object whose "result" is true.
        /// </summary>
        public static bool ToBoolean(this string result)
        {
            if (string.IsNullOrWhiteSpace(result))
            {
                return false;
            }
            if (bool.TryParse(result.Trim(), out bool value))
            {
                return value;
            }
            try
            {
                var reply = Newtonsoft.Json.Linq.JObject.Parse(result);
                return (bool?)reply["result"] ?? false;
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }
}
