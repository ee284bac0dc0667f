/*
 * Holds one problem found in the shape of profile JSON: a reason code, the JSON path where it
 * appeared, and a readable message.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using TelnoLio.UI;

namespace DALROVO.Extraction
{
    public sealed class ExtractionJsonShapeIssue
    {
        /// <summary>
        /// Only code in this assembly can create one; values are fixed at construction.
        /// </summary>
        internal ExtractionJsonShapeIssue(string reasonCode, string jsonPath, string message)
        {
            ReasonCode = reasonCode;
            JsonPath = jsonPath;
            Message = message;
        }

        public string ReasonCode { get; }
        public string JsonPath { get; }
        public string Message { get; }
    }
}
