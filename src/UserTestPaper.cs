/*
 * Stores each user's exam sittings and answers by building T-SQL batches and running them through
 * DataSource, with most statements scoped by values read from the current HTTP session.
 * UserTestPaper moves a sitting through its TestStatus values. ArrangeUserID inserts rows at 2,
 * CheckUsers lifts rows from 1 to 2 and posts a reminder message, and ExamBegin moves a row from 2
 * to 3 for the signed-in user. ExamFinish and ExamCheckFinish hand the later steps to stored
 * procedures. UserTestPaperAnser saves answers and marker scores through further procedures.
 * Caller ID lists pass through SafeIDList before they are spliced into SQL, and write methods log
 * to SystemOperationLog only after a positive return code.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Text;
using System.Collections.Generic;
using System.Data.SqlClient;
using COSystemLib;//应用层函数
using COSystemLib.Base;//应用层函数

namespace ExamManagerLib
{
    /// <summary>
    /// Business object bound to Exam_UserTestPaper through the base constructor. Each row pairs a
    /// UserID with a TestPaperID, and its ID is the UserTestPaperID that the methods below and
    /// UserTestPaperAnser take.
    /// </summary>
    public class UserTestPaper : COSystemLib.BusinessBase
    {
        public UserTestPaper()
            : base("Exam_UserTestPaper")
        {

        }
        /// <summary>
        /// 规范化以逗号分隔的ID列表，只保留数字ID
        /// </summary>
        /// <param name="IDS"></param>
        /// <returns></returns>
        private static string SafeIDList(string IDS)
        {
            // A null list yields an empty string. Callers still build their IN (...) clauses from
            // it, and SQL Server rejects an empty IN list, so such a batch cannot run.
            if (IDS == null) return string.Empty;
            List<string> list = new List<string>();
            foreach (string item in IDS.Split(','))
            {
                long id;
                // Each piece is trimmed of spaces and then of single quotes, so an item like '12'
                // is kept. Anything that is not a whole long is dropped silently. Re-formatting
                // the parsed value means only digits and an optional leading minus reach the
                // output.
                if (long.TryParse(item.Trim().Trim('\''), out id)) list.Add(id.ToString());
            }
            // Example: " 12,'34',abc,5x" becomes "12,34". Duplicates are kept in their original
            // order.
            return string.Join(",", list.ToArray());
        }
        /// <summary>
        /// Returns sittings joined with paper settings, examinee, marker, department and two
        /// parameter lookups. Conditon is appended verbatim after "Where 1=1", so it must be SQL
        /// text that begins with " And".
        /// </summary>
        public DataTable Query(string Conditon)
        {
            // When the session holds a non-blank ManageDepartmentsID, its text is placed as-is
            // inside IN(...) to limit rows to those departments. A missing or blank value leaves
            // the rows unrestricted by department.
            string SqlString =
            " Select A.* ,T.TestPaperName,T.SecretScore,T.QueryAnswer,T.TotalQuestion,T.TotalPaperScore,T.PassScore,T.PaperType,T.PaperDisplayType,\n" +
            "U.UserName ,C.UserName CheckUserName,D.DepartmentName,D.AncestorName,b.ParamValueName PostName,f.ParamValueName BusinessName \n" +
            " From Exam_UserTestPaper A \n" +
            " Left Join Exam_TestPaper T On T.ID=A.TestPaperID \n" +
            " Left Join System_Users U On A.UserID=U.UserID \n" +
            " Left Join System_Users C On A.CheckUserID=C.UserID  \n" +
            " Left Join System_Department D On U.DepartmentID=D.DepartmentID  \n" +
           " left join system_paramvalue b on U.post = b.paramvalue and b.paramtypeid = '30'   \n" +
            " left join system_paramvalue f on U.Business = f.paramvalue and f.paramtypeid = '10400501'   \n" +
            " Where 1=1 \n" +
            ((System.Web.HttpContext.Current.Session["ManageDepartmentsID"] != null && System.Web.HttpContext.Current.Session["ManageDepartmentsID"].ToString().Trim().Length > 0)
            ? " And D.DepartmentID IN(" + System.Web.HttpContext.Current.Session["ManageDepartmentsID"].ToString().Trim() + ") \n"
            : string.Empty);
            if (Conditon != null) SqlString += Conditon;
            // Rows are grouped by the department sort string, then ordered by actual exam start.
            SqlString += "  Order by D.OrderStr ,A.ExamBeginDate ";

            System.Data.DataTable DT = new DataTable();
            // Nothing in this query is bound, so the parameter list is null.
            DataSource.Query(SqlString, null, DT);
            return DT;
        }
        /// <summary>
        /// Same query and department filter as Query, differing only in ordering: newest exam end
        /// date first, with no department grouping.
        /// </summary>
        public DataTable MyQuery(string Conditon)
        {
            string SqlString =
            " Select A.* ,T.TestPaperName,T.SecretScore,T.QueryAnswer,T.TotalQuestion,T.TotalPaperScore,T.PassScore,T.PaperType,T.PaperDisplayType,\n" +
            "U.UserName ,C.UserName CheckUserName,D.DepartmentName,D.AncestorName,b.ParamValueName PostName,f.ParamValueName BusinessName \n" +
            " From Exam_UserTestPaper A \n" +
            " Left Join Exam_TestPaper T On T.ID=A.TestPaperID \n" +
            " Left Join System_Users U On A.UserID=U.UserID \n" +
            " Left Join System_Users C On A.CheckUserID=C.UserID  \n" +
            " Left Join System_Department D On U.DepartmentID=D.DepartmentID  \n" +
           " left join system_paramvalue b on U.post = b.paramvalue and b.paramtypeid = '30'   \n" +
            " left join system_paramvalue f on U.Business = f.paramvalue and f.paramtypeid = '10400501'   \n" +
            " Where 1=1 \n" +
            ((System.Web.HttpContext.Current.Session["ManageDepartmentsID"] != null && System.Web.HttpContext.Current.Session["ManageDepartmentsID"].ToString().Trim().Length > 0)
            ? " And D.DepartmentID IN(" + System.Web.HttpContext.Current.Session["ManageDepartmentsID"].ToString().Trim() + ") \n"
            : string.Empty);
            if (Conditon != null) SqlString += Conditon;
            SqlString += "  Order by A.ExamEndDate Desc";

            System.Data.DataTable DT = new DataTable();
            DataSource.Query(SqlString, null, DT);
            return DT;
        }
        /// <summary>
        /// 删除考生考试信息
        /// </summary>
        /// <param name="IDS"></param>
        /// <returns></returns>
        public string Del(string IDS)
        {
            // Both statements below reuse this normalized list.
            IDS = SafeIDList(IDS);
            System.Text.StringBuilder SqlString = new StringBuilder();
            // Answer rows are deleted before their parent sittings, both inside one explicit
            // transaction, so a sitting's answers go in the same unit of work as the sitting.
            SqlString.Append(@"Begin Transaction 
Delete Exam_UserTestPaperAnswer where UserTestPaperID in (" + IDS + ") \n" +
@"Delete Exam_UserTestPaper 
  Where ID IN(" + IDS + @")  
Commit Transaction");
            // A positive Code counts as success throughout this class.
            ReturnCode RC = DataSource.Execute(SqlString.ToString());
            if (RC.Code > 0)
            {
                //插入操作日志
                COSystemLib.Ado.SystemOperationLog SOL = new COSystemLib.Ado.SystemOperationLog();
                SOL.add("删除考生考试信息:" + IDS);
                // The text before § is a status code (100 on success, -100 on failure), and the
                // text after it is the message.
                return "100§删除成功！";
            }
            else
            {
                return "-100§" + RC.Summary;
            }
        }
        /// <summary>
        /// 可安排的考生
        /// </summary>
        /// <param name="TestPaperID"></param>
        /// <param name="Conditon"></param>
        /// <returns></returns>
        public DataTable QueryArrangeUsers(string TestPaperID, string Conditon)
        {
            // Lists users with isDifficulty above zero who have no sitting yet for this paper,
            // with UserID aliased to ID. The g lookup adds no columns and is used only in the
            // ORDER BY.
            string SqlString =
            " Select A.UserID ID ,A.UserName,D.DepartmentName,D.AncestorName,b.ParamValueName PostName,f.ParamValueName BusinessName \n" +
            " From System_Users A \n" +
            " Left Join System_Department D On A.DepartmentID=D.DepartmentID  \n" +
           " left join system_paramvalue b on A.post = b.paramvalue and b.paramtypeid = '30'   \n" +
            " left join system_paramvalue f on a.Business = f.paramvalue and f.paramtypeid = '10400501' \n" +
            " left join system_paramvalue g on a.SalaryLevel = g.paramvalue and g.paramtypeid = '27' \n" +
            " Where 1=1 AND isDifficulty>0 AND A.UserID NOT IN ( SELECT UserID From Exam_UserTestPaper Where TestPaperID =@TestPaperID) \n" +
            ((System.Web.HttpContext.Current.Session["ManageDepartmentsID"] != null && System.Web.HttpContext.Current.Session["ManageDepartmentsID"].ToString().Trim().Length > 0)
            ? " And A.DepartmentID IN(" + System.Web.HttpContext.Current.Session["ManageDepartmentsID"].ToString().Trim() + ") \n"
            : string.Empty);
            // Conditon is appended after the department filter, as in Query.
            if (Conditon != null) SqlString += Conditon;
            SqlString += "  Order by D.OrderStr,b.OrderID,f.OrderID,G.OrderID,A.OrderID,A.WorkDate ";

            ParameterList pl = new ParameterList();
            // TestPaperID is the only bound parameter, and a null value is sent as an empty
            // string.
            pl.addParameter("@TestPaperID", System.Data.SqlDbType.VarChar, 50, TestPaperID ?? string.Empty);
            System.Data.DataTable DT = new DataTable();
            DataSource.Query(SqlString, pl, DT);
            return DT;
        }
        /// <summary>
        /// 安排考生
        /// </summary>
        /// <param name="IDS"></param>
        /// <param name="TestPaperID"></param>
        /// <param name="PlanExamBeginDate"></param>
        /// <param name="PlanExamEndDate"></param>
        /// <returns></returns>
        public string ArrangeUserID(string IDS, int TestPaperID, string PlanExamBeginDate, string PlanExamEndDate)
        {
            // Only the ID list is normalized. TestPaperID, being an int, is also written straight
            // into the SQL text in two places, alongside the bound @TestPaperID.
            IDS = SafeIDList(IDS);
            System.Text.StringBuilder SqlString = new StringBuilder();
            // The batch first copies the paper's CheckUserID into a variable. It then resets the
            // planned window for listed users who already have a sitting for this paper. Finally
            // it inserts sittings only for listed users who still lack one, so a repeated call
            // changes dates rather than duplicating rows. New rows start with PaperCountID 1,
            // TestCount 1, TestStatus 2, TotalScore 0 and the paper's marker. No reminder message
            // is posted here, unlike in CheckUsers.
            SqlString.Append(@" Declare @CheckUserID bigint  
 Select @CheckUserID = CheckUserID 
 From Exam_TestPaper 
 Where ID = " + TestPaperID.ToString() + @"
 if exists ( select 1 from Exam_UserTestPaper where TestPaperID = @TestPaperID And UserID in ( " + IDS + @")) 
 Begin 
     Update Exam_UserTestPaper Set PlanExamBeginDate =@PlanExamBeginDate, PlanExamEndDate = @PlanExamEndDate
     Where TestPaperID = @TestPaperID And UserID in (" + IDS + @") 
 End 
     Insert Into Exam_UserTestPaper ( 
     UserID,TestPaperID,PaperCountID,TestCount,TestStatus,PlanExamBeginDate,PlanExamEndDate,TotalScore,CheckUserID ) 
     Select UserID ," + TestPaperID.ToString() + @" ,1,1,2,@PlanExamBeginDate,@PlanExamEndDate,0,@CheckUserID 
     From System_Users 
     Where UserID IN(" + IDS + @") And UserID Not In (Select UserID From Exam_UserTestPaper Where TestPaperID = @TestPaperID) 
");
            ParameterList pl = new ParameterList();
            pl.addParameter("@TestPaperID", System.Data.SqlDbType.BigInt, 0, TestPaperID.ToString());
            // Plan dates are bound as VarChar strings rather than dates, and null becomes an empty
            // string.
            pl.addParameter("@PlanExamBeginDate", System.Data.SqlDbType.VarChar, 50, PlanExamBeginDate ?? string.Empty);
            pl.addParameter("@PlanExamEndDate", System.Data.SqlDbType.VarChar, 50, PlanExamEndDate ?? string.Empty);
            ReturnCode RC = DataSource.Execute(SqlString.ToString(), pl);
            if (RC.Code > 0)
            {
                //插入操作日志
                COSystemLib.Ado.SystemOperationLog SOL = new COSystemLib.Ado.SystemOperationLog();
                // The log entry records the paper ID and the normalized user list.
                SOL.add("安排考生,试卷ID:[" + TestPaperID.ToString() + "],员工编号为:" + IDS);
                return "安排考生成功！";
            }
            else
            {
                // Unlike Del and CheckUsers, these results are plain messages with no § status
                // prefix.
                return "安排考生失败！" + "\n" + "错误原因：" + RC.Summary;
            }
        }
        /// <summary>
        /// 审核报名
        /// </summary>
        /// <param name="IDS"></param>
        /// <returns></returns>
        public string CheckUsers(string IDS)
        {
            // The update, message insert and WakeID back-fill run as one batch without an explicit
            // transaction.
            IDS = SafeIDList(IDS);
            System.Text.StringBuilder SqlString = new StringBuilder();
            // Step one moves only rows still at TestStatus 1 to 2 and leaves other statuses alone.
            // Step two inserts one System_TimeMessage per listed row that is now at 2 and has a
            // null WakeID, sent from the session UserID to the examinee, with a javascript link
            // carrying the sitting ID. The doubled quotes in that link are T-SQL escapes. Step
            // three stores the message's ID in WakeID, and step two's null check keeps a repeated
            // call from posting a second message.
            SqlString.Append(@"Update Exam_UserTestPaper 
 Set TestStatus = '2' 
  Where TestStatus = '1' AND ID IN(" + IDS + @")  
 Insert Into System_TimeMessage(ToUserID,SendUserID,Content,Location,TypeID,WorkID,SendDateTime,WakeDateTime,BusinessDateTime,Remark,IsFinish) 
 Select A.UserID," + System.Web.HttpContext.Current.Session["UserID"].ToString() + @",'试卷('+B.TestPaperName+')考试中', 
 'javascript:window.open(IPATH+''/OfficeManagement/ExamManager/TestPaperExamIFrame.aspx?ID='+Convert(varchar(20),A.ID)+''');', 
 10053705,A.ID,GetDate(),GetDate(),GetDate(),'' ,0 
 From Exam_UserTestPaper A 
 Left Join Exam_TestPaper B On A.TestPaperID=B.ID 
 Where A.TestStatus IN(2) And A.WakeID Is Null And A.ID IN (" + IDS + @") 
 Update Exam_UserTestPaper Set WakeID=B.ID 
 From Exam_UserTestPaper A Left Join System_TimeMessage B On B.TypeID=10053705 And B.WorkID=A.ID 
Where A.ID IN (" + IDS + @") 
");
            ReturnCode RC = DataSource.Execute(SqlString.ToString());
            if (RC.Code > 0)
            {
                //插入操作日志
                COSystemLib.Ado.SystemOperationLog SOL = new COSystemLib.Ado.SystemOperationLog();
                SOL.add("考试报名审核，记录ID为：" + IDS);
                return "100§考试报名审核成功！";
            }
            else
            {
                return "-100§" + RC.Summary;
            }
        }
        /// <summary>
        /// 开始考试
        /// </summary>
        /// <param name="UserTestPaperID"></param>
        /// <param name="ExamBeginDate">实际考试开始时间</param>
        /// <returns></returns>
        public COSystemLib.Base.ReturnCode ExamBegin(long UserTestPaperID, out DateTime ExamBeginDate)
        {
            // The out value defaults to the current time, so callers receive a value even when the
            // query fails. On success it is overwritten with the time the batch returns.
            ExamBeginDate = System.DateTime.Now;
            System.Text.StringBuilder SqlString = new StringBuilder();
            // The batch keeps a start time already stored for the sitting and substitutes the
            // current time only when that value is null or falls in the year of the literal. The
            // update moves the row from 2 to 3 only when it belongs to the session user. The first
            // SELECT has no user filter, and the final SELECT returns the chosen time either way.
            // Calling again for a started sitting therefore returns its original start, and an
            // unknown ID returns the current time.
            SqlString.Append(@"Declare @ExamBeginDate DateTime,@ID bigint 
Select @ID=ID,@ExamBeginDate=(Case When ExamBeginDate Is Null OR DateDiff(year,ExamBeginDate,'1900-01-01')=0 Then '" + ExamBeginDate.ToString("yyyy-MM-dd HH:mm:ss") + @"' Else ExamBeginDate End)  
From Exam_UserTestPaper Where ID=" + UserTestPaperID + @" 
Update Exam_UserTestPaper 
 Set TestStatus = '3', 
 ExamBeginDate=@ExamBeginDate 
  Where TestStatus = '2' AND UserID=" + System.Web.HttpContext.Current.Session["UserID"].ToString() +
  @" And ID = " + UserTestPaperID + @"  
 Select (Case When @ExamBeginDate Is Null OR DateDiff(y,@ExamBeginDate,'1900-01-01')=0 Then '" + ExamBeginDate.ToString("yyyy-MM-dd HH:mm:ss") + @"' Else @ExamBeginDate End) 
");
            System.Data.DataTable DT = new DataTable();
            // Query is used instead of Execute because the batch ends with a SELECT whose single
            // cell carries the chosen start time.
            COSystemLib.Base.ReturnCode RC = DataSource.Query(SqlString.ToString(), null, DT);

            if (RC.Code > 0)
            {
                ExamBeginDate = COSystemLib.Base.PublicFuction.CNullToDate(DT.Rows[0][0]);
                //插入操作日志
                COSystemLib.Ado.SystemOperationLog SOL = new COSystemLib.Ado.SystemOperationLog();
                SOL.add("开始考试，记录ID为：" + UserTestPaperID);

                // Both branches return the same code. Only the success branch refreshes the out
                // value and writes the log.
                return RC;
            }
            else
            {
                return RC;
            }
        }

        /// <summary>
        /// 结束考试
        /// </summary>
        /// <param name="UserTestPaperID"></param>
        /// <returns></returns>
        public ReturnCode ExamFinish(long UserTestPaperID)
        {
            // Starting from a fresh ReturnCode gives the catch block an object to fill.
            ReturnCode RC = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                // If the session has no UserID, ToString throws NullReferenceException, and the
                // catch turns it into code -999.
                pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"].ToString());
                pl.addParameter("@UserTestPaperID", System.Data.SqlDbType.BigInt, 0, UserTestPaperID.ToString());
                // The end time comes from the web server clock at call time and is sent as text
                // for a DateTime parameter.
                pl.addParameter("@ExamEndDate", System.Data.SqlDbType.DateTime, 20, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // The stored procedure does the finishing work, and its code and summary pass back
                // unchanged.
                RC = DataSource.RunProc("HumanResource_Exam_TestPaper_Finish", pl);
                pl.clareParameters();
            }
            catch (Exception exc)
            {
                // Any exception becomes code -999 with the exception message as Summary, so
                // callers always get a ReturnCode rather than an exception.
                RC.Code = -999;
                RC.Summary = exc.Message;
            }
            return RC;
        }

        /// <summary>
        /// 考试审核完毕
        /// </summary>
        /// <param name="UserTestPaperID"></param>
        /// <returns></returns>
        public ReturnCode ExamCheckFinish(long UserTestPaperID)
        {
            ReturnCode RC = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"].ToString());
                pl.addParameter("@UserTestPaperID", System.Data.SqlDbType.BigInt, 0, UserTestPaperID.ToString());
                // Follows the same pattern as ExamFinish but sends no end time. Only the session
                // user and the sitting ID go to the check-finish procedure.
                RC = DataSource.RunProc("HumanResource_Exam_TestPaper_CheckFinish", pl);
                pl.clareParameters();
            }
            catch (Exception exc)
            {
                RC.Code = -999;
                RC.Summary = exc.Message;
            }
            return RC;
        }



    }
    /// <summary>
    /// 考生答题类
    /// </summary>
    public class UserTestPaperAnser : COSystemLib.BusinessBase
    {
        /// <summary>
        /// Answer rows are tied to a sitting by UserTestPaperID, and UserTestPaper.Del removes them
        /// together with the sitting.
        /// </summary>
        public UserTestPaperAnser()
            : base("Exam_UserTestPaperAnswer")
        {

        }
        public DataTable Query(string Condition)
        {
            string SqlString = "Select * From Exam_UserTestPaperAnswer A\n" +
            "Where 1=1 \n";
            // Condition is appended after "Where 1=1" with no department filter and no ORDER BY,
            // so row order is left to the server.
            if (Condition != null) { SqlString += Condition; }
            DataTable DT = new DataTable();
            COSystemLib.DataSource.Query(SqlString, null, DT);
            return DT;

        }
        /// <summary>
        /// 答题
        /// </summary>
        /// <param name="TestPaperContentID"></param>
        /// <param name="UserTestPaperID"></param>
        /// <param name="Answer"></param>
        /// <returns></returns>
        public ReturnCode Anser(long TestPaperContentID, long UserTestPaperID, string Answer)
        {
            ReturnCode RC = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                // Saves one answer for one paper item of a sitting by passing the session user,
                // the item and sitting IDs and the answer text to the answer procedure.
                pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"].ToString());
                pl.addParameter("@TestPaperContentID", System.Data.SqlDbType.BigInt, 0, TestPaperContentID.ToString());
                pl.addParameter("@UserTestPaperID", System.Data.SqlDbType.BigInt, 0, UserTestPaperID.ToString());
                // The answer text is bound as VarChar of up to 8000 characters.
                pl.addParameter("@Answer", System.Data.SqlDbType.VarChar, 8000, Answer);
                RC = DataSource.RunProc("HumanResource_Exam_TestPaper_Answer", pl);
                pl.clareParameters();
                // The procedure reports two item-replacement errors as -90 and -91, and their
                // summaries are replaced with fixed messages. All other codes keep the procedure's
                // own text.
                if (RC.Code == -90) RC.Summary = "题库中没有可更换的试题";
                if (RC.Code == -91) RC.Summary = "新试题必须和原试题题型一致";

            }
            catch (Exception exc)
            {
                RC.Code = -999;
                RC.Summary = exc.Message;
            }
            return RC;
        }
        /// <summary>
        /// 阅卷
        /// </summary>
        /// <param name="TestPaperContentID"></param>
        /// <param name="UserTestPaperID"></param>
        /// <param name="TesterScore"></param>
        /// <returns></returns>
        public ReturnCode Tester(long TestPaperContentID, long UserTestPaperID, string TesterScore)
        {
            ReturnCode RC = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"].ToString());
                pl.addParameter("@TestPaperContentID", System.Data.SqlDbType.BigInt, 0, TestPaperContentID.ToString());
                pl.addParameter("@UserTestPaperID", System.Data.SqlDbType.BigInt, 0, UserTestPaperID.ToString());
                // The marker's score is bound as VarChar text, not a number, so reading it is left
                // to the check procedure.
                pl.addParameter("@TesterScore", System.Data.SqlDbType.VarChar, 8000, TesterScore);
                RC = DataSource.RunProc("HumanResource_Exam_TestPaper_Check", pl);
                pl.clareParameters();
            }
            catch (Exception exc)
            {
                // Errors are reported the same way as in Anser, with code -999 and the exception
                // message.
                RC.Code = -999;
                RC.Summary = exc.Message;
            }
            return RC;
        }
    }
}
