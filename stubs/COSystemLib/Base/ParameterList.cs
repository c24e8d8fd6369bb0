// Stand-in for COSystemLib.Base.ParameterList of the maker's framework library (not available):
// named, typed values for a batch or a stored procedure; a name without "@" gets one.
using System.Collections.Generic;
using System.Data;

namespace COSystemLib.Base
{
    public class ParameterList
    {
        internal readonly List<Parameter> Items = new List<Parameter>();

        public void addParameter(string name, SqlDbType type, int size, string value)
        {
            Items.Add(new Parameter { Name = name.StartsWith("@") ? name : "@" + name, Type = type, Value = value });
        }

        public void clareParameters()
        {
            Items.Clear();
        }

        internal class Parameter
        {
            public string Name;
            public SqlDbType Type;
            public string Value;
        }
    }
}
