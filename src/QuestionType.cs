/*
 * Manages the question type tree in Exam_QuestionType: lists types ordered by OrderStr, adds a
 * child one layer below its parent, renames a type, and deletes only types with no children. Each
 * write is one transaction batch sent to COSystemLib.DataSource.Execute, and the add and rename
 * paths read Session["UserID"].
 */
using System.Data;
using System.Data.SqlClient;

using COSystemLib.Base;
using COSystemLib;
using System.Web;

namespace ExamManagerLib
{
    public class QuestionType
    {
        #region constructor
        public QuestionType()
        { }
        #endregion

        #region FindAll
        public DataTable FindAll()
        {
            string strSQL = " Select * From Exam_QuestionType Order By OrderStr";

            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(strSQL, null, dt);
            return dt;
        }
        /// <summary>
        /// The condition follows "Where 1=1", so it must start with " And" and use alias A.
        /// </summary>
        public DataTable Query(string Condition)
        {
            string strSQL = " Select A.* From Exam_QuestionType A  Where 1=1";
            if (Condition != null)
            {
                strSQL += Condition;
            }
            strSQL += " Order By OrderStr";

            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(strSQL, null, dt);
            return dt;
        }
        #endregion

        #region Add
        public ReturnCode Add(string TypeName, long ParentID)
        {
            ReturnCode result = new ReturnCode();
            // Inserts a new type under ParentID with OrderID fixed at 1 and the session user as
            // creator.
            string strSQL = "Begin Transaction \nDeclare @ParentID bigint,@TypeName varchar(400),@Layer varchar(400) "
                          + "\nSelect @ParentID=" + ParentID + ",@TypeName='" + PublicFuction.CStrToSqlStr(TypeName) + "' "
                          + "\nSelect @Layer=IsNull(Layer,0)+1 From Exam_QuestionType Where ID=@ParentID "
                          + "\nInsert Into Exam_QuestionType(QuestionTypeName,ParentID,Layer,OrderID,CreateUserID) "
                          + "\nSelect @TypeName,@ParentID,IsNull(@Layer,1),1,"+HttpContext.Current.Session["UserID"].ToString()+" \n";
            strSQL += "Commit Transaction";
            result = COSystemLib.DataSource.Execute(strSQL, null);
            return result;
        }
        #endregion

        #region Edit
        public ReturnCode Edit(string TypeName, long ID)
        {
            ReturnCode result = new ReturnCode();
            string strSQL = "Begin Transaction \nDeclare @ID bigint,@TypeName varchar(400),@Layer varchar(400) "
                          + "\nSelect @ID=" + ID + ",@TypeName='" + PublicFuction.CStrToSqlStr(TypeName) + "' "
                          + "\nUpdate Exam_QuestionType Set QuestionTypeName=@TypeName,UpdateUserID="+HttpContext.Current.Session["UserID"].ToString()+",UpdateTime=GetDate() "
                          +"\nWhere ID=@ID  \n";
            strSQL += "Commit Transaction";
            result = COSystemLib.DataSource.Execute(strSQL, null);
            return result;
        }
        #endregion

        #region Del
        public ReturnCode Del(long ID)
        {
            ReturnCode result = new ReturnCode();
            string strSQL = "Begin Transaction \nDeclare @ID bigint "
                          + "\nSelect @ID=" + ID + "\nDelete Exam_QuestionType  \nWhere ID IN(@ID) And ID NOT IN(Select ParentID From Exam_QuestionType)  \n";
            strSQL += "Commit Transaction";
            result = COSystemLib.DataSource.Execute(strSQL, null);
            return result;
        }
        #endregion

    }
}
