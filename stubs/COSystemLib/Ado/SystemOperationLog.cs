// Stand-in for COSystemLib.Ado.SystemOperationLog of the maker's framework library (not available):
// writes one row of the operation log (the session's user, the text, the time).
using System.Data;
using System.Web;
using COSystemLib.Base;

namespace COSystemLib.Ado
{
    public class SystemOperationLog
    {
        public ReturnCode add(string content)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"].ToString());
            pl.addParameter("@Content", SqlDbType.VarChar, 8000, content);
            return DataSource.Execute("Insert Into System_OperationLog(UserID,Content,OperationTime) Values(@UserID,@Content,GetDate())", pl);
        }
    }
}
