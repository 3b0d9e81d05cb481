/*
 * Declares a result record with a success flag, kind, numeric code and message.
 */
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Forms;

namespace CalnoZa
{
    sealed class ApiResult
    {
        public bool   Ok;
        public string Kind;
        public long   Code;
        public string Msg;
        /// <summary>
        /// Untyped payload, so readers must cast it to the expected type.
        /// </summary>
        public object Data;
    }
}
