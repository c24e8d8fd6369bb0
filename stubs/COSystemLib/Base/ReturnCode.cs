// Stand-in for COSystemLib.Base.ReturnCode of the maker's framework library (not available):
// the outcome of a database call, Code (1 or a procedure's RETURN value, -1 on error) and Summary.
namespace COSystemLib.Base
{
    public class ReturnCode
    {
        public int Code;
        public string Summary = string.Empty;
    }
}
