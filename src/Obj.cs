using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace LanreVo.OsHelper
{
    // One JSON object of an answer.
    internal sealed class Obj : Dictionary<string, object>
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public override string ToString() { return Json.Serialize(this); }
    }

    internal sealed class Element
    {
        public string Role, Label, Value, Source;
        public int X, Y, W, H;

        public Obj ToJson()
        {
            var o = new Obj { ["role"] = Role, ["label"] = Label };
            if (Value != null) o["value"] = Value;
            o["x"] = X; o["y"] = Y; o["width"] = W; o["height"] = H;
            o["source"] = Source;
            return o;
        }
    }

    // Its message goes back to the caller as {"error": …}.
    internal sealed class HelperError : System.Exception
    {
        public HelperError(string message) : base(message) { }
    }
}
