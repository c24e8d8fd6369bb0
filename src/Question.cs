/*
 * Reads, formats, imports, adds and edits exam questions and their option rows through
 * COSystemLib.DataSource, building SQL text by appending caller-supplied condition fragments after
 * "Where 1=1". GetQuestion turns a question table from Query into a JavaScript-style object
 * literal: for each row it loads that question's options with QueryItem and asks GetQuestionItem
 * for the option list and the answer text. Add and Edit write a question and its options as one
 * transaction batch, reading options from numbered hashtable keys. Several methods read
 * Session["UserID"], so they need a current HTTP request with a session that holds it.
 */
using System;
using System.Collections;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Web;

using COSystemLib.Base;

namespace ExamManagerLib
{
    /// <summary>
    /// Data-access class for questions; the base class is given the table name Exam_Question.
    /// </summary>
    public class Question : COSystemLib.BusinessBase
    {
        #region constructor
        public Question()
            : base("Exam_Question")
        { }
        #endregion

        #region query
        /// <summary>
        /// The condition fragment goes straight after "Where 1=1", so it must begin with " And" and
        /// may use aliases A, B, L and D.
        /// </summary>
        public DataTable Query(string Conditon)
        {

            // When Session["ManageDepartmentsID"] holds a non-blank value, only questions whose
            // creator belongs to one of those departments are returned; the value is placed as is
            // inside IN(...), so it must be a comma-separated list of IDs.
            string strSQL = " Select A.* ,"
                          + "B.QuestionTypeName,L.ParamValueName as QuestionKindName  \n"
                          + " From Exam_Question A Left Join Exam_QuestionType B On A.QuestionTypeID=B.ID \n"
                          + " Left Join System_ParamValue L On A.QuestionKind=L.ParamValueID And L.ParamTypeID=104035 \n"
                          + " Left Join System_Users D On A.CreateUserID=D.UserID \n"
                          + " Where 1=1 \n"
                          + (HttpContext.Current.Session["ManageDepartmentsID"] != null && HttpContext.Current.Session["ManageDepartmentsID"].ToString().Trim().Length > 0 ? " And D.DepartmentID IN(" + HttpContext.Current.Session["ManageDepartmentsID"].ToString().Trim() + ") \n" : string.Empty);
            if (Conditon != null)
                strSQL += Conditon;

            // Newest first by OrderID, with ID breaking ties, which is the order GetQuestion later
            // numbers the items in.
            strSQL += "  Order by A.OrderID Desc ,A.ID Desc ";

            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(strSQL, null, dt);
            return dt;
        }
        /// <summary>
        /// Returns one row per distinct KnowledgePoints value with the number of matching
        /// questions; the condition can only use alias A.
        /// </summary>
        public DataTable QueryKnowledgePoints(string Condtion)
        {

            string strSQL = " Select A.KnowledgePoints,Count(*) As Count  \n"
                          + " From Exam_Question A Where 1=1 \n";
                          
            if (Condtion != null)
                strSQL += Condtion;

            strSQL += "  Group by A.KnowledgePoints \n";

            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(strSQL, null, dt);
            return dt;
        }

        /// <summary>
        /// Counts matching questions, joining the type table so the condition may filter on alias B
        /// as well as A.
        /// </summary>
        public long QueryKindCount(string Condtion)
        {

            string strSQL = " Select Count(*) As Count  \n"
                          + " From Exam_Question A Left Join Exam_QuestionType B On A.QuestionTypeID=B.ID \n"
                          + " Where 1=1 \n";
            if (Condtion != null)
                strSQL += Condtion;
            strSQL += " \n";

            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(strSQL, null, dt);
            // An empty result returns 0 instead of reading a missing row.
            if (dt.Rows.Count > 0)
                return COSystemLib.Base.PublicFuction.CNullToInt64(dt.Rows[0][0]);
            return 0;
        }

        /// <summary>
        /// 获取JSON返回题目信息
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="Index"></param>
        /// <returns></returns>
        public string GetQuestion(DataTable dt, int Index)
        {
            StringBuilder sb = new StringBuilder();
            // Clamps Index into the row range: with 3 rows, 5 becomes 2 and -1 becomes 0; with no
            // rows any index becomes -1.
            Index = Index > dt.Rows.Count - 1 ? dt.Rows.Count - 1 : Index < 0 ? 0 : Index;

            // Keys are written without quotes, so the text is a JavaScript object literal, not
            // strict JSON; double quotes in values are backslash-escaped before ToHtml is applied.
            sb.Append("{Question:{");
            sb.Append("Count:" + dt.Rows.Count + ",");
            sb.Append("Index:" + Index + ",");
            sb.Append("Item:[");
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataRow dr = dt.Rows[i];
                sb.Append((i > 0 ? "," : "") + "{");
                sb.Append("QuestionID:" + dr["ID"].ToString() + ",");
                sb.Append("QuestionKind:\"" + dr["QuestionKind"].ToString().Replace("\"", "\\\"") + "\",");
                sb.Append("QuestionKindName:\"" + dr["QuestionKindName"].ToString().Replace("\"", "\\\"") + "\",");
                sb.Append("KnowledgePoints:\"" + dr["KnowledgePoints"].ToString().Replace("\"", "\\\"") + "\",");
                sb.Append("DifficultyLevel:\"" + dr["DifficultyLevel"].ToString().Replace("\"", "\\\"") + "\",");
                sb.Append("QuestionContent:\"" + COSystemLib.Base.PublicFunction.ToHtml(dr["QuestionContent"].ToString().Replace("\"", "\\\"")) + "\",");
                sb.Append("Remark:\"" + COSystemLib.Base.PublicFunction.ToHtml(dr["Remark"].ToString().Replace("\"", "\\\"")) + "\",");
                
                string Answer = string.Empty;
                string QuestionItem = string.Empty;
                // Runs one option query per question row, and the same QuestionID filter is
                // applied again inside GetQuestionItem.
                DataTable dtItem = this.QueryItem(" And A.QuestionID IN(" + dr["ID"].ToString() + ") \n");
                this.GetQuestionItem(dr, dtItem, out QuestionItem, out Answer);
                sb.Append("Score:\"" + dr["Score"].ToString().Replace("\"", "\\\"") + "\",");
                // Answer is wrapped in quotes, so a question without answer data shows the string
                // "null".
                sb.Append("Answer:\"" + Answer + "\",");
                sb.Append("TesterAnswer:\"\",");
                // QuestionItem is written unquoted, giving either an array of options or a bare
                // null.
                sb.Append("Item:" + QuestionItem + "");
                sb.Append("}");
            }
            sb.Append("]");
            sb.Append("}}");
            return sb.ToString();
        }

        /// <summary>
        /// Option letters by position: index 0 is A, 1 is B, and so on.
        /// </summary>
        public static string Answer = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        /// <summary>
        /// Builds the option array and the answer text for one question row; the out parameter
        /// Answer hides the static field, which is reached as Question.Answer.
        /// </summary>
        public void GetQuestionItem(DataRow dr, DataTable dtItem, out string QuestionItem, out string Answer)
        {
            // Both outputs start as "null" and keep that value for kinds other than 1 to 4 and for
            // kinds 1 to 3 without options.
            QuestionItem = Answer = "null";
            StringBuilder sb = new StringBuilder();
            switch (dr["QuestionKind"].ToString())
            {
                case "1":
                case "2":
                case "3":
                    DataRow[] drs = dtItem.Select(" QuestionID=" + dr["ID"].ToString());
                    // Opens the array only when options exist; otherwise sb holds "null", which is
                    // never used because QuestionItem keeps its default below.
                    sb.Append(drs.Length > 0 ? "[" : QuestionItem);
                    Answer = drs.Length > 0 ? "" : Answer;
                    for (int i = 0; i < drs.Length; i++)
                    {
                        sb.Append("{ID:" + drs[i]["ID"].ToString() + ",QuestionContent:\"" + COSystemLib.Base.PublicFunction.ToHtml(drs[i]["QuestionContent"].ToString().Replace("\"", "\\\"")) + "\"},");
                        if (drs[i]["IsAnswer"].ToString().Equals("1"))
                        {
                            if (dr["QuestionKind"].ToString().Equals("3"))
                            {
                                // Kind 3 answers are the text of the correct options joined with
                                // no separator.
                                Answer += COSystemLib.Base.PublicFunction.ToHtml(drs[i]["QuestionContent"].ToString().Replace("\"", "\\\""));
                            }
                            else {
                                // Kinds 1 and 2 name correct options by letter: if options 0 and 2
                                // are marked IsAnswer 1, Answer becomes "A、C、" and the trailing
                                // separator is cut below to "A、C".
                                Answer += Question.Answer[i] + "、";
                            }
                        }
                    }
                    Answer = !dr["QuestionKind"].ToString().Equals("3") && Answer.EndsWith("、") ? Answer.Substring(0, Answer.Length - 1) : Answer;
                    // Each option was appended with a trailing comma, so the last character is
                    // dropped before closing the array.
                    QuestionItem = drs.Length > 0 ? sb.ToString().Substring(0, sb.ToString().Length - 1) + "]" : QuestionItem;
                    break;
                // Kind 4 has no options; its answer comes from the question row's own Answer
                // column.
                case "4":
                    Answer = COSystemLib.Base.PublicFunction.ToHtml(dr["Answer"].ToString().Replace("\"", "\\\""));
                    QuestionItem = "null";
                    break;
            }
        }

        public DataTable QueryItem(string Conditon)
        {

            string strSQL = " Select A.*  \n" 
                          + " From Exam_QuestionItem A"
                          + " Where 1=1 \n";
            if (Conditon != null)
                strSQL += Conditon;

            strSQL += "  Order by A.QuestionID ,A.OrderID ";

            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(strSQL, null, dt);
            return dt;
        }

        /// <summary>
        /// Reads Wygl_Charge_CalcError rows for the session user, optionally narrowed by TypeID,
        /// with single quotes in TypeID doubled; a blank Condition is ignored.
        /// </summary>
        public DataTable queryErrorLog(string Condition, string TypeID)
        {//查询错误支出类型明细

            string strSQL = "select A.*  from  Wygl_Charge_CalcError A \n where A.UserID = " + HttpContext.Current.Session["UserID"].ToString() + " \n";
            if (TypeID != null && !TypeID.Equals(""))
            {
                strSQL = strSQL + " And A.ChargeItemTypeID='" + TypeID.Replace("'", "''") + "' \n";
            }
            if (Condition != null && !Condition.Trim().Equals(""))
            {
                strSQL += Condition;
            }
            strSQL += " Order By A.ID ";
            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(strSQL, null, dt);
            return dt;
        }
        #endregion

        #region Import
        public ReturnCode Import(Hashtable ht)
        {
            ReturnCode result = new ReturnCode();
            try
            {
                ParameterList param = new ParameterList();
                param.addParameter("@UserID", SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"].ToString());
                IDictionaryEnumerator ienum1 = ht.GetEnumerator();
                while (ienum1.MoveNext())
                {
                    param.addParameter(ienum1.Key.ToString(), SqlDbType.VarChar, 8000, PublicFuction.CStrToSqlStr(ienum1.Value.ToString()));
                }
                result = COSystemLib.DataSource.RunProc("HumanResource_Exam_Question_Import", param);
                param.clareParameters();
            }
            catch (Exception ex)
            {
                result.Code = -999;
                result.Summary = ex.Message;
            }
            return result;
        }
        #endregion

        #region Add
        /// <summary>
        /// Inserts a question from ht (column name to value) and its options from htItem in one
        /// transaction sent as a single Execute call.
        /// </summary>
        public ReturnCode Add(Hashtable ht, Hashtable htItem)
        {
            ReturnCode result = new ReturnCode();
            StringBuilder sb1 = new StringBuilder();
            StringBuilder sb2 = new StringBuilder();
            string strSQL = "Begin Transaction \n"
                          + "Insert Into Exam_Question\n"
                          + "(";
            // Adds keys to the caller's hashtable; Hashtable.Add throws if CreateUserID or
            // QuestionItemCount is already present, so the same table cannot be passed twice.
            ht.Add("CreateUserID", HttpContext.Current.Session["UserID"].ToString());
            // htItem.Count counts both content and IsAnswer keys, so 3 options give 6 here; the
            // Update at the end sets the value back to 3.
            ht.Add("QuestionItemCount", htItem.Count.ToString());
            IDictionaryEnumerator ienum = ht.GetEnumerator();
            while (ienum.MoveNext())
            {
                // Column names are bracketed with any "]" doubled, and empty values are written as
                // NULL.
                sb1.Append("[" + PublicFuction.CStrToSqlStr(ienum.Key.ToString()).Replace("]", "]]") + "],");
                if (!ienum.Value.ToString().Equals(""))
                {
                    sb2.Append("'" + PublicFuction.CStrToSqlStr(ienum.Value.ToString()) + "',");
                }
                else
                {
                    sb2.Append("NULL,");
                }
            }
            if (!sb1.ToString().Equals(""))
            {
                strSQL += sb1.ToString().Substring(0, sb1.ToString().Length - 1) + "\n)Values(\n" + sb2.ToString().Substring(0, sb2.ToString().Length - 1) + ")\n";
            }
            // SCOPE_IDENTITY captures the new question's ID so the option inserts in the same
            // batch can refer to it.
            strSQL += "Declare @QuestionID bigint \nSet @QuestionID=SCOPE_IDENTITY()\n";
            int i;
            // Options are read from keys QuestionContent0, IsAnswer0, QuestionContent1 and so on,
            // stopping at the first missing QuestionContent index, so numbering must be contiguous
            // from 0 and each content key needs a matching IsAnswer key.
            for (i = 0; htItem["QuestionContent" + i.ToString()] != null; i++)
            {
                strSQL += "Insert Into Exam_QuestionItem(QuestionID,QuestionContent,IsAnswer,OrderID)values\n"
                        + "(@QuestionID,'" + PublicFuction.CStrToSqlStr(htItem["QuestionContent" + i.ToString()].ToString()) + "',"
                        + "'" + PublicFuction.CStrToSqlStr(htItem["IsAnswer" + i.ToString()].ToString()) + "',"
                        + i + "\n)";
            }
            // The loop counter equals the number of options written, which becomes
            // QuestionItemCount.
            strSQL += "Update Exam_Question Set QuestionItemCount=" + i + " Where ID=@QuestionID \nCommit Transaction";
            result = COSystemLib.DataSource.Execute(strSQL, null);
            return result;
        }
        #endregion

        #region Edit
        /// <summary>
        /// Updates the question's columns from ht, then replaces all its options from htItem with
        /// the same numbered-key layout as Add, all in one transaction.
        /// </summary>
        public ReturnCode Edit(Hashtable ht, Hashtable htItem, long ID)
        {
            ht.Add("UpdateUserID", HttpContext.Current.Session["UserID"].ToString());
            // UpdateTime is the web server's local time as text, unlike QuestionType.Edit, which
            // uses the database clock.
            ht.Add("UpdateTime", System.DateTime.Now.ToString());
            StringBuilder sb1 = new StringBuilder();
            string strSQL = "Begin Transaction \n"
                          + "Update Exam_Question Set ";
            IDictionaryEnumerator ienum = ht.GetEnumerator();
            while (ienum.MoveNext())
            {
                sb1.Append("\n [" + ienum.Key.ToString().Replace("]", "]]") + "]=");
                // Values that are blank after trimming become Null; other values only have single
                // quotes doubled.
                if (!ienum.Value.ToString().Trim().Equals(""))
                {
                    sb1.Append("'" + ienum.Value.ToString().Replace("'", "''") + "',");
                }
                else
                {
                    sb1.Append("Null,");
                }
            }
            if (!sb1.ToString().Equals(""))
            {
                strSQL += sb1.ToString().Substring(0, sb1.ToString().Length - 1) + " \n Where ID=" + ID + " \n";
            }
            // Existing options are deleted and reinserted, so option rows get new IDs on every
            // edit.
            strSQL += "Declare @QuestionID bigint \nSet @QuestionID=" + ID
                    + " \nDelete Exam_QuestionItem Where QuestionID=@QuestionID \n";
            int i;
            for (i = 0; htItem["QuestionContent" + i.ToString()] != null; i++)
            {
                strSQL += "Insert Into Exam_QuestionItem(QuestionID,QuestionContent,IsAnswer,OrderID)values\n"
                        + "(@QuestionID,'" + PublicFuction.CStrToSqlStr(htItem["QuestionContent" + i.ToString()].ToString()) + "',"
                        + "'" + PublicFuction.CStrToSqlStr(htItem["IsAnswer" + i.ToString()].ToString()) + "',"
                        + i + "\n)";
            }
            strSQL += "Update Exam_Question Set QuestionItemCount=" + i + " Where ID=@QuestionID \nCommit Transaction";
            ReturnCode result = COSystemLib.DataSource.Execute(strSQL, null);
            return result;
        }
        #endregion

    }
}
