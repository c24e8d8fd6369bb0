// Stand-in for COSystemLib.BusinessBase of the maker's framework library (not available):
// the plain base class of the business classes, which name their table on construction.
namespace COSystemLib
{
    public class BusinessBase
    {
        protected readonly string TableName;

        public BusinessBase(string TableName)
        {
            this.TableName = TableName;
        }
    }
}
