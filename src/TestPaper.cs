/*
 * Builds and runs SQL for exam papers and their related tables through the inherited DataSource,
 * and renders a paper's content as a JavaScript object-literal string for the exam page. Its keys
 * are unquoted, so the output is not strict JSON. The query methods append a caller-supplied
 * condition after "Where 1=1", so conditions must start with "And". GetPaperContent drives
 * rendering: it loads content rows, option rows and saved answers, then calls GetQuestionJson or
 * GetRoundQuestion per kind group. Those call GetQuestionItem and GetUserAnswer. ExamFlag and
 * config are shared instance state that callers must set before rendering. Add and Edit each send
 * one batched transaction script and return "TotalQuestion#QuestionCount".
 */
namespace ExamManagerLib
{
	using System;
	using System.Collections;
	using System.Text;
	using System.Data;
	using COSystemLib;
	using COSystemLib.Base;
	using System.Web;
	
	/// <summary>
	/// 试卷操作类。
	/// </summary>
	public class TestPaper : BusinessBase
	{
		/// <summary>
		/// Selects which answer fields GetQuestionJson emits. 0 sends the correct answer with an
		/// empty tester answer. 1 sends the tester's answer in both Answer and TesterAnswer. 2
		/// sends the correct answer plus the tester's answer, score and flags. Any other value
		/// emits no Score or answer fields at all.
		/// </summary>
		public int ExamFlag = 0;
		/// <summary>
		/// Per-instance settings read by GetPaperContent and the item builders; Config.Set fills
		/// the random flags, and UserTestPaperID must be assigned before GetPaperContent runs.
		/// </summary>
		public Config config = new Config();

		/// <summary>
		/// Passes the table name "Exam_TestPaper" to BusinessBase.
		/// </summary>
		public TestPaper():base("Exam_TestPaper") 
		{	 }

		/// <summary>
		/// 查询试卷列表
		/// </summary>
		/// <param name="Conditon"></param>
		/// <returns></returns>
		public DataTable Query(string Conditon)
		{
			// PaperStatus 1 is labelled with the enabled text and every other value, including
			// null, with the disabled text. The left join keeps papers with no matching
			// CheckUserID, giving them a null CheckUserName.
			string strSql=" Select A.* ,Case When A.PaperStatus=1 Then '启用' Else '停用' End As PaperStatusName,"
				+ "\nU.UserName As CheckUserName "+
				"\n From Exam_TestPaper A "+
				"\n Left Join System_Users U On A.CheckUserID=U.UserID  Where 1=1 \n";

				// A null condition returns every paper. Otherwise the text is spliced in before
				// the ordering, so it must not carry its own Order By.
				if(Conditon != null) strSql+=Conditon;
				
				// Sorts by OrderID first and ID second, both descending, so papers with equal
				// OrderID show the newest ID first.
				strSql+="  Order by A.OrderID Desc ,A.ID Desc ";
			
			DataTable dt=new System.Data.DataTable();
			
			/// 执行查询
			DataSource.Query(strSql,null,dt);
			return dt;

		}

		/// <summary>
		/// 在线考试加载的试卷列表
		/// </summary>
		/// <param name="Conditon"></param>
		/// <returns></returns>
		public DataTable MyQuery(string Conditon)
		{
			
			// The user filter sits in the join, not the Where, so every matching paper is
			// returned. Papers the session user has no Exam_UserTestPaper row for get null UID,
			// TestStatus and dates. Session["UserID"] must exist or ToString throws.
			string strSql=" Select A.*,B.ID As UID,B.TestStatus,B.ExamBeginDate As TestBeginTime,B.PlanExamBeginDate,B.PlanExamEndDate  "+
				"\n From Exam_TestPaper A "+
				"\n Left Join Exam_UserTestPaper B ON A.ID=B.TestPaperID And B.UserID="+HttpContext.Current.Session["UserID"].ToString()+" \n"+
				" Where 1=1 \n";
			if(Conditon != null) strSql+=Conditon;
			
			strSql+="  Order by A.OrderID Desc ,A.ID Desc ";
			
			DataTable dt=new System.Data.DataTable();
			
			/// 执行查询
			DataSource.Query(strSql,null,dt);
			return dt;
			
		}
		
		/// <summary>
		/// 查题类型加载列表
		/// </summary>
		/// <returns></returns>
		public DataTable QueryQuestionKind()
		{
			// Lists the System_ParamValue rows of ParamTypeID 104035 in their configured OrderID
			// order.
			string strSql=" Select A.ParamValueName As QuestionKindName,A.ParamValueID As QuestionKindID "+
				"\n From System_ParamValue A \n Where A.ParamTypeID=104035 \n  Order by A.OrderID ";
			
			DataTable dt=new System.Data.DataTable();
			
			/// 执行查询
			DataSource.Query(strSql,null,dt);
			return dt;
			
		}
		
		/// <summary>
		/// 查询试的所有题型
		/// </summary>
		/// <param name="TestPageID"></param>
		/// <returns></returns>
		public DataTable QueryQuestionKind(long TestPageID)
		{
			// Starts from all ParamTypeID 104035 values, so kinds the paper does not use still
			// appear, with null Score, OrderID and Remark.
			string strSql=" Select A.ParamValueName As QuestionKindName,A.ParamValueID As QuestionKindID,B.Score,B.OrderID,B.Remark "+
				"\n From System_ParamValue A \n Left Join Exam_TestPaperQuestionKind B On A.ParamValueID=B.QuestionKind And B.TestPaperID="+TestPageID+
				"\n Where A.ParamTypeID=104035 \n  Order by A.OrderID ";
			
			DataTable dt=new System.Data.DataTable();
			
			/// 执行查询
			DataSource.Query(strSql,null,dt);
			return dt;
		}
		
		/// <summary>
		/// 查询试卷的组卷方法
		/// </summary>
		/// <param name="TestPageID"></param>
		/// <returns></returns>
		public DataTable QueryQuestionMethod(long TestPageID)
		{
			// When QuestionTypeID or QuestionKind finds no match, the name is replaced with the
			// "all" text. For example, a method row whose QuestionTypeID was stored as 0 because
			// it was left empty shows the "all" text.
			string strSql=" Select A.*, "+
				"\n Case When B.QuestionTypeName Is Null Then '所有' Else B.QuestionTypeName End As QuestionTypeName, "+
				"\n Case When P.ParamValueName Is Null Then '所有' Else P.ParamValueName End As QuestionKindName "+
				"\n From Exam_TestPaperQuestionMethod A "+
				"\n Left Join Exam_QuestionType B On A.QuestionTypeID=B.ID "+
				"\n Left Join System_ParamValue P On P.ParamTypeID=104035 And A.QuestionKind=P.ParamValueID "+
				"\n Where A.TestPaperID="+TestPageID+" \n Order By A.ID";
			
			DataTable dt=new System.Data.DataTable();
			
			/// 执行查询
			DataSource.Query(strSql,null,dt);
			return dt;
		}
		
		/// <summary>
		/// 查询试卷内容
		/// </summary>
		/// <param name="Conditon"></param>
		/// <returns></returns>
		public DataTable QueryPaperContent(string Conditon)
		{
			// GetPaperContent expects the rows of one kind to be adjacent. Ordering by the paper's
			// kind OrderID, then the kind's own OrderID, then difficulty, then ID produces that
			// while each kind has distinct order values.
			string strSql=" Select A.*,P.ParamValueName As QuestionKindName,B.QuestionKind,C.Remark,B.QuestionContent,A.QuestionScore, \nB.QuestionKind,B.Answer "+
				"\nFrom Exam_TestPaperContent A"+
				"\nLeft Join Exam_Question B On A.QuestionID=B.ID"+
				"\nLeft Join Exam_TestPaperQuestionKind C On A.TestPaperID=C.TestPaperID  And B.QuestionKind=C.QuestionKind \n"+
				"Left Join System_ParamValue P On P.ParamTypeID=104035 And B.QuestionKind=P.ParamValueID \n"+
				"Where 1=1 \n";
			if(Conditon != null)	strSql += Conditon;
			
			strSql += "  Order By C.OrderID,P.OrderID,B.DifficultyLevel,A.ID \n";
			
			DataTable dt=new System.Data.DataTable();
			
			/// 执行查询
			DataSource.Query(strSql,null,dt);
			return dt;
		}

		/// <summary>
		/// 题库试题被使用，用新试题来替换
		/// </summary>
		/// <param name="ID"></param>
		/// <returns></returns>
		public ReturnCode QuestionAutoChange(long ID, long QuestionID)
		{
			
			// Any outcome is reported through rc, including an exception; the method itself does
			// not throw.
			ReturnCode rc=new ReturnCode();
			try
			{
				ParameterList vParameterList =new ParameterList();
				// The acting user comes from the session; a missing session value throws here and
				// is caught below.
				vParameterList.addParameter("@UserID",System.Data.SqlDbType.BigInt,0,HttpContext.Current.Session["UserID"].ToString());
				vParameterList.addParameter("@ID",System.Data.SqlDbType.BigInt,0,ID.ToString());
				// @NewQuestionID is sent only for a positive QuestionID. Otherwise the procedure
				// receives just @UserID and @ID.
				if (QuestionID > 0)
					vParameterList.addParameter("@NewQuestionID",System.Data.SqlDbType.BigInt,0,QuestionID.ToString());
				rc= DataSource.RunProc("HumanResource_Exam_TestPaperContentAutoChange",vParameterList);
				vParameterList.clareParameters();
				// Maps the procedure's -90 and -91 return codes to readable messages: no
				// replaceable question in the bank, and the new question must match the original's
				// kind.
				if(rc.Code == -90)
					rc.Summary="题库中没有可更换的试题";
				if(rc.Code == -91)	rc.Summary="新试题必须和原试题题型一致";
			}
			catch (Exception ex)
			{
				// Every exception collapses into code -999, carrying the exception message as the
				// summary.
				rc.Code = -999;
				rc.Summary = ex.Message;
			}
			return rc;
		}

		/// <summary>
		/// 返回试卷内容的Json
		/// </summary>
		/// <param name="TestPaperID"></param>
		/// <returns></returns>
		public string GetPaperContent(long TestPaperID, long PaperCountID)
		{
			// The same condition filters both the content query and the option subquery, so
			// options come from exactly the questions of this paper copy.
			string strCondition=" And A.TestPaperID="+TestPaperID+" \n";
			strCondition += " And A.PaperCountID="+PaperCountID+" \n";
			
			DataTable dt=this.QueryPaperContent(strCondition);		//查询考卷考题内容
			// Loads the options of every question in this paper copy at once; GetQuestionItem
			// later filters them per question.
			DataTable dtItem=new Question().QueryItem(" And A.QuestionID IN(Select QuestionID From Exam_TestPaperContent A Where 1=1 "+strCondition+") \n");
			//根据传给进来的考题ID查询考题选项
			DataTable dtAnswer=new UserTestPaperAnser().Query(" And A.UserTestPaperID="+this.config.UserTestPaperID+" \n");
			
			StringBuilder sb=new StringBuilder();
			// Output shape is {TestPaper:[{KindName,KindID,Remark,Question:[{...},{...}]},...]},
			// with one outer entry per run of same-kind rows.
			sb.Append("{TestPaper:[");
			
			//循环根据考题类型组织Json
			for(int i=0;i < dt.Rows.Count; i++)
			{
				// The inner loop advances i itself, so each pass of this outer loop covers one
				// whole kind group, not one row.
				sb.Append("{");
				sb.Append("KindName:\""+ dt.Rows[i]["QuestionKindName"].ToString().Replace("\"","\\\"") +"\",");
				sb.Append("KindID:\""+ dt.Rows[i]["QuestionKind"].ToString().Replace("\"","\\\"") +"\",");
				sb.Append("Remark:\""+ dt.Rows[i]["Remark"].ToString().Replace("\"","\\\"") +"\",");
				sb.Append("Question:[");
				
				// Runs until the current kind group has been emitted, either all at once (random)
				// or row by row.
				for(bool vFlag=true;vFlag;)
				{
					
					if(config.QuestionRandom)	//试题顺序是否随机
					{
						// Takes every row of the current kind from the whole table and emits them
						// shuffled. It then jumps i by the group size minus one, so the outer i++
						// lands on the next group. Example: rows 3 to 7 share a kind (5 rows), so
						// i becomes 3+5-1=7 and the next pass starts at 8.
						DataRow[] qRow = dt.Select("QuestionKind='"+ dt.Rows[i]["QuestionKind"].ToString()  +"'");
						// Passing i makes question numbering continue from the group's first
						// position in the paper.
						sb.Append(this.GetRoundQuestion(qRow, dtItem,dtAnswer,i));
						i = i + qRow.Length - 1;
						vFlag=false;continue;
					}
					//非随机顺序......
					sb.Append("{");
					sb.Append(this.GetQuestionJson(dt.Rows[i],dtItem,dtAnswer,i));
					// Looks ahead one row. If the next row has the same kind, a separating comma
					// is written and i moves on. Otherwise the group closes without a trailing
					// comma.
					if (i + 1 < dt.Rows.Count && dt.Rows[i+1]["QuestionKind"].ToString().Equals(dt.Rows[i]["QuestionKind"].ToString()))
					{
						sb.Append("},");
						i++;
					}
					else
					{
						vFlag = false;
						sb.Append("}");
					}
					
				}
				sb.Append("]");
				sb.Append("},");
				
			}
			// Drops the comma after the last kind group. This only happens when at least one group
			// was written, so an empty paper yields {TestPaper:[]}.
			if (dt.Rows.Count > 0) sb.Remove(sb.ToString().Length-1,1);
			sb.Append("]}");

			return sb.ToString();

		}

		/// <summary>
		/// 根据Json的ID获取答案
		/// </summary>
		/// <param name="TestPaperContentID"></param>
		public void GetUserAnswer(string TestPaperContentID, DataTable dtAnswer,
			out string TesterID, out string TesterAnswer, out string TesterScore,out string	IsCorrect, out string IsCheck)
		{
			// All five outputs are empty strings when there are no answers or none matches the
			// content row.
			TesterID = TesterAnswer = TesterScore = IsCorrect = IsCheck="";
			
			if (dtAnswer.Rows.Count > 0)
			{
				// TestPaperContentID is inserted unquoted into a DataTable filter, so it must be
				// numeric text. If several rows match, only the first is used.
				DataRow[] dr=dtAnswer.Select(" TestPaperContentID="+TestPaperContentID);
				if (dr.Length > 0)
				{
					TesterID=dr[0]["ID"].ToString();
					TesterAnswer=dr[0]["TesterAnswer"].ToString();
					TesterScore=dr[0]["TesterScore"].ToString();
					IsCorrect=dr[0]["IsCorrect"].ToString();
					IsCheck=dr[0]["IsCheck"].ToString();
				}
			}
		}

		/// <summary>
		/// 获取考题Json格式
		/// </summary>
		/// <param name="dr"></param>
		/// <param name="dtItem"></param>
		/// <returns></returns>
		public string GetQuestionJson(DataRow dr, DataTable dtItem, DataTable dtAnswer, int Index)
		{
			StringBuilder sb=new StringBuilder();
			// ID and QuestionID are written unquoted as numbers, and Index is made 1-based for
			// display.
			sb.Append("ID:"+dr["ID"].ToString()+",");
			sb.Append("Index:"+(Index+1)+",");
			sb.Append("QuestionID:"+dr["QuestionID"].ToString()+",");
			sb.Append("QuestionKind:\""+dr["QuestionKind"].ToString().Replace("\"","\\\"") +"\",");
			// Double quotes are escaped before PublicFunction.ToHtml is applied to the content.
			sb.Append("QuestionContent:\""+PublicFunction.ToHtml(dr["QuestionContent"].ToString().Replace("\"","\\\"")) +"\",");
			
			string QuestionItem=string.Empty;
			string Answer=string.Empty;
			this.GetQuestionItem(dr, dtItem, out QuestionItem, out Answer);
			
			string vTesterID, vTesterAnswer, vTesterScore, vIsCorrect, vIsCheck;
			this.GetUserAnswer(dr["ID"].ToString(),dtAnswer,out vTesterID, out vTesterAnswer, out vTesterScore, out vIsCorrect, out vIsCheck);
			// Backslashes are escaped first so the later backslash-quote, \r and \n escapes are
			// not doubled. The result can then sit inside a double-quoted literal even when the
			// answer spans lines.
			vTesterAnswer=vTesterAnswer.Replace("\\","\\\\").Replace("\"","\\\"").Replace("\r","\\r").Replace("\n","\\n");
			// In mode 1 the Answer field carries the tester's own answer instead of the correct
			// one, so the correct answer is not sent to the page.
			switch(ExamFlag)
			{
				case 0:			//做题模式.
					sb.Append("Score:\""+dr["QuestionScore"].ToString().Replace("\"","\\\"")+"\",");
					sb.Append("Answer:\""+Answer+"\",");
					sb.Append("TesterAnswer:\"\",");
					break;
				case 1:			//考试模式，没有正确答案
					sb.Append("Score:\""+dr["QuestionScore"].ToString().Replace("\"","\\\"")+"\",");
					sb.Append("TesterID:\""+vTesterID+"\",");
					sb.Append("Answer:\""+vTesterAnswer+"\",");
					sb.Append("TesterAnswer:\""+vTesterAnswer+"\",");
					break;
				case 2:
					sb.Append("Score:\""+dr["QuestionScore"].ToString().Replace("\"","\\\"")+"\",");
					sb.Append("Answer:\""+Answer+"\",");
					sb.Append("TesterID:\""+vTesterID+"\",");
					sb.Append("TesterAnswer:\""+vTesterAnswer+"\",");
					sb.Append("TesterScore:\""+vTesterScore+"\",");
					sb.Append("IsCorrect:\""+vIsCorrect+"\",");
					sb.Append("IsCheck:\""+vIsCheck+"\",");
					break;
			}
			// Item is always last and has no trailing comma; callers wrap the whole string in
			// braces.
			sb.Append("Item:"+QuestionItem+"");
			return sb.ToString();

		}
		
		/// <summary>
		/// 获取顺序不定的考题Json数组
		/// </summary>
		/// <param name="dr"></param>
		/// <param name="dtItem"></param>
		/// <param name="dtAnswer"></param>
		/// <param name="Index"></param>
		/// <returns></returns>
		private string GetRoundQuestion(DataRow[] dr, DataTable dtItem, DataTable dtAnswer, int Index)
		{
			StringBuilder sb=new StringBuilder();
			// Seeding from a fresh Guid hash gives each call its own sequence, even when several
			// Random objects are created within the same clock tick.
			Random ran=new Random(Guid.NewGuid().GetHashCode());
			StringBuilder RoundQuestionIndex=new StringBuilder();
			
			/// 获取无序不重复的试题Index
			int index=0;
			// Builds the list "0,1,...,n-1" of row positions; for three rows this is "0,1,2". With
			// no rows it stays empty, and Split gives a single empty element, so the loop below
			// does not run.
			while(index < dr.Length)
			{
				RoundQuestionIndex.Append(index.ToString()+((index==dr.Length-1)? "":","));
				index++;
			}
			string[] arrRound=RoundQuestionIndex.ToString().Split(',');
			// Each pass picks a random remaining position, emits that row, blanks it, rebuilds the
			// list from the non-blank entries and splits it again. Example: "0,1,2" with a pick of
			// index 1 emits dr[1] and leaves "0,2".
			while(arrRound.Length > 0 && !arrRound[0].Equals(""))
			{
				int iRound=ran.Next(arrRound.Length);		//获取随机数索引
				index = PublicFuction.CNullToInt(arrRound[iRound]); 
				sb.Append("{");
				sb.Append(this.GetQuestionJson(dr[index], dtItem, dtAnswer, Index));
				RoundQuestionIndex.Remove(0,RoundQuestionIndex.Length);
				arrRound[iRound]="";				//随机后的数组元素为空
				for (int i=0; i<arrRound.Length;i++)
					RoundQuestionIndex.Append(!arrRound[i].Equals("")? arrRound[i]+",":"");
				//保存剩余的数组元素
				RoundQuestionIndex=(RoundQuestionIndex.Length >0)? RoundQuestionIndex.Remove(RoundQuestionIndex.Length-1,1): RoundQuestionIndex;
				arrRound= RoundQuestionIndex.ToString().Split(',');		//重新生成随机题Index
				// While positions remain, a comma is written and Index grows by one, so displayed
				// numbers stay sequential even though the rows are shuffled.
				if (arrRound.Length >0 && !arrRound[0].Equals(""))
				{sb.Append("},");Index ++;}
				else
				{sb.Append("}");break;}
				
			}
			
			return sb.ToString();
		}
		
		/// <summary>
		/// 考题选项顺序随机
		/// </summary>
		/// <param name="dr">		主题目</param>
		/// <param name="drItem">	选项</param>
		/// <param name="Answer">	答案</param>
		/// <returns></returns>
		private string GetRoundQuestionItem(DataRow dr, DataRow[] drItem,out string Answer)
		{
			// Answer starts as the literal "null" when the question has no options, and empty
			// otherwise so answer text can be appended.
			Answer=(drItem.Length > 0)? "": "null";
			StringBuilder sb=new StringBuilder();
			// Uses the same Guid-based seeding as GetRoundQuestion so consecutive calls shuffle
			// independently.
			Random ran=new Random(Guid.NewGuid().GetHashCode());
			StringBuilder RoundQuestionItemIndex=new StringBuilder();
			
			/// 获取无序不重复的试题选项Index
			int index=0;
			while(index < drItem.Length)
			{
				RoundQuestionItemIndex.Append(index.ToString()+((index==drItem.Length-1)? "":","));
				index++;
			}
			string[] arrRound=RoundQuestionItemIndex.ToString().Split(',');		//分解试题字符串为无序数组
			
			// Count is the option's position in the shuffled output, not its original position.
			// Question.Answer[Count] therefore matches the order in which options are displayed.
			int Count=0;		//键盘A-J索引
			while(arrRound.Length > 0 && !arrRound[0].Equals(""))
			{
				int iRound=ran.Next(arrRound.Length);		//获取随机索引
				index = PublicFuction.CNullToInt(arrRound[iRound]); 
				// Every option is followed by a comma; GetQuestionItem removes the final one when
				// it closes the array.
				sb.Append("{ID:"+ drItem[index]["ID"].ToString()+",QuestionContent:\""+ PublicFunction.ToHtml(drItem[index]["QuestionContent"].ToString().Replace("\"","\\\"")) +"\"},");
				if (drItem[index]["IsAnswer"].ToString().Equals("1"))			//是答案
				{
					// Kind "3" appends the option text itself with no separator. Other kinds
					// append the Question.Answer entry for the displayed position followed by "、".
					if (dr["QuestionKind"].ToString().Equals("3") ) 				//是填空题
						Answer += PublicFunction.ToHtml(drItem[index]["QuestionContent"].ToString().Replace("\"","\\\""));
					else Answer += Question.Answer[Count]+"、";
				}
				Count ++;
				RoundQuestionItemIndex.Remove(0,RoundQuestionItemIndex.Length);
				arrRound[iRound]="";				//随机后的数组元素为空
				for (int i=0; i<arrRound.Length;i++)
					RoundQuestionItemIndex.Append(!arrRound[i].Equals("")? arrRound[i]+",":"");
				//保存剩余的数组元素
				RoundQuestionItemIndex=(RoundQuestionItemIndex.Length >0)? RoundQuestionItemIndex.Remove(RoundQuestionItemIndex.Length-1,1): RoundQuestionItemIndex;
				arrRound= RoundQuestionItemIndex.ToString().Split(',');		//重新生成随机题Index
			}
			
			return sb.ToString();
		}
		
		/// <summary>
		/// 获取考题选项
		/// </summary>
		/// <param name="dr"></param>
		/// <param name="dtItem"></param>
		/// <returns></returns>
		public void GetQuestionItem(DataRow dr, DataTable dtItem, out string QuestionItem, out string Answer)
		{
			// Both outputs default to the literal "null", which is what unhandled kinds and
			// option-less questions emit.
			QuestionItem=Answer="null";
			StringBuilder sb=new StringBuilder();
			switch (dr["QuestionKind"].ToString()  )
			{
				case "1":			//单选题
				case "2":			//多选题
				case "3":			//填空题
					// QuestionID is inserted unquoted into the filter, so only this question's
					// options are taken from the preloaded table.
					DataRow[] drItem=dtItem.Select(" QuestionID="+dr["QuestionID"].ToString());
					// An opening bracket is written only when options exist; otherwise the builder
					// starts with "null" and that value is kept below.
					sb.Append((drItem.Length>0)? "[": QuestionItem);
					Answer=(drItem.Length>0)? "": Answer;
					
					if (config.QuestionItemRandom)						//单选或多选的选项顺序是否随机
					{
						// GetRoundQuestionItem overwrites Answer through its out parameter,
						// replacing the empty string set just above.
						sb.Append(this.GetRoundQuestionItem(dr, drItem,out Answer));
					}
					else
					{
						// The unshuffled path mirrors the shuffled one, but letters are taken from
						// each option's original position i.
						for(int i=0;i< drItem.Length ;i++)
						{
							sb.Append("{ID:"+ drItem[i]["ID"].ToString()+",QuestionContent:\""+ PublicFunction.ToHtml(drItem[i]["QuestionContent"].ToString().Replace("\"","\\\"")) +"\"},");
							if (drItem[i]["IsAnswer"].ToString().Equals("1"))			//是答案
							{
								if (dr["QuestionKind"].ToString().Equals("3") ) 				//是填空题
									Answer += PublicFunction.ToHtml(drItem[i]["QuestionContent"].ToString().Replace("\"","\\\""));
								else Answer += Question.Answer[i]+"、";
							}
						}
					}
					// For kinds other than "3", the trailing separator is removed. Example:
					// options at positions 0 and 2 marked as answers give
					// Question.Answer[0]+"、"+Question.Answer[2]+"、", which is trimmed to drop the
					// final "、".
					Answer=(!dr["QuestionKind"].ToString().Equals("3") && Answer.EndsWith("、"))? Answer.Substring(0,Answer.Length-1): Answer;
					// Replaces the last option's trailing comma with the closing bracket. With no
					// options, QuestionItem stays "null".
					QuestionItem=(drItem.Length>0)? sb.ToString().Substring(0,sb.ToString().Length-1)+"]":QuestionItem;
					break;
				
				case "4":		//问答题
					// Essay questions take the answer from the question row's Answer column, not
					// from option rows, and never have items.
					Answer=PublicFunction.ToHtml(dr["Answer"].ToString().Replace("\"","\\\""));
					QuestionItem="null";
					break;
				// Any other kind returns with both outputs still "null".
				default: return;
				
			}
		}
		
		/// <summary>
		/// 组卷方法删除
		/// </summary>
		/// <param name="ID"></param>
		/// <returns></returns>
		public ReturnCode QuestionMethodDel(string ID)
		{
			StringBuilder sbID=new StringBuilder();
			// A null input is treated as empty, and only entries that parse as long are kept.
			// Example: "5, x,7" becomes "5,7".
			foreach (string vID in (ID ?? "").Split(','))
			{
				long vValue;
				if (long.TryParse(vID.Trim(), out vValue))
					sbID.Append((sbID.Length > 0 ? "," : "") + vValue.ToString());
			}
			string vSql=" Delete Exam_TestPaperQuestionMethod "+
				" Where ID IN("+sbID.ToString()+") \n";
			
			return DataSource.Execute(vSql,null);
		}
		
		/// <summary>
		/// 组卷方法添加
		/// </summary>
		/// <param name="ht"></param>
		/// <returns></returns>
		public ReturnCode QuestionMethodAdd(Hashtable ht)
		{
			ReturnCode rc=new ReturnCode();
			// Every key must exist in ht or ToString throws. Values are written as quoted strings
			// with single quotes doubled, and an empty QuestionTypeID is stored as 0.
			string strSql="Begin Transaction \nInsert Into Exam_TestPaperQuestionMethod\n"+
				"(TestPaperID,QuestionTypeID,KnowledgePoints,DifficultyLevel,QuestionKind,QuestionCount)values("
				+"'"+ ht["TestPaperID"].ToString().Replace("'","''") +"','"+ (ht["QuestionTypeID"].ToString().Equals("")? "0":ht["QuestionTypeID"].ToString().Replace("'","''") )
				+"','"+ ht["KnowledgePoints"].ToString().Replace("'","''") +"','"+ ht["DifficultyLevel"].ToString().Replace("'","''") 
				+"','"+ ht["QuestionKind"].ToString().Replace("'","''") +"','"+ ht["QuestionCount"].ToString().Replace("'","''") +"' )\n";
			strSql+="Commit Transaction";
			rc=DataSource.Execute(strSql,null);

			return rc;
		}
		

		/// <summary>
		/// 新增
		/// </summary>
		/// <param name="ht"></param>
		public string Add(Hashtable ht,Hashtable htItem, Hashtable htMethod)
		{
            ReturnCode rc = new ReturnCode();
            StringBuilder strFieldsChin = new StringBuilder();
            StringBuilder strFieldsValue = new StringBuilder();
            StringBuilder strSql = new StringBuilder();

			strSql.Append("Begin Transaction \nInsert Into Exam_TestPaper\n(");
			//加入新增人、部门
			ht.Add("CreateUserID", HttpContext.Current.Session["UserID"].ToString());
			ht.Add("DepartmentID", HttpContext.Current.Session["DepartmentID"].ToString());
			
			// Column names and values are appended in the same enumeration, so the two lists stay
			// in matching order whatever order the Hashtable yields.
			IDictionaryEnumerator htm=ht.GetEnumerator();
			while(htm.MoveNext())
			{   
                //加入字段名
                strFieldsChin.Append(QuoteColumnName(PublicFuction.CStrToSqlStr(htm.Key.ToString())) + ",");
				//加入字段值
				if(!htm.Value.ToString().Equals(""))
				{
                    strFieldsValue.Append("'" + PublicFuction.CStrToSqlStr(htm.Value.ToString()) + "',");
				}
                else
                {
                    // Empty values are inserted as SQL NULL, not as empty strings.
                    strFieldsValue.Append("NULL,");
				}
			}
			
            if (!strFieldsChin.ToString().Equals(""))
            {
                strSql.Append(strFieldsChin.ToString().Substring(0, strFieldsChin.ToString().Length - 1) +
                    "\n)Values(\n" + strFieldsValue.ToString().Substring(0, strFieldsValue.ToString().Length - 1) + ")\n");
			}

            // SCOPE_IDENTITY picks up the ID of the paper row just inserted in this batch, and
            // every following insert uses it through @TestPaperID.
            strSql.Append("Declare @TestPaperID bigint,@UserID bigint " +
                "\nSelect  @TestPaperID=SCOPE_IDENTITY(),@UserID=" +
                HttpContext.Current.Session["UserID"].ToString() + " \n");

            StringBuilder sbSys = new StringBuilder();
            ParameterList pl = new ParameterList();
			//赋值--试卷题型构成对象
			int i=0;
			// Kind rows are read as Score0, Score1 and so on, stopping at the first missing index,
			// so a gap in numbering drops the rows after it. Only OrderID is sent as a typed Int
			// parameter.
			while (htItem["Score"+i.ToString()] != null)
			{
                sbSys.Append("Insert Into Exam_TestPaperQuestionKind(TestPaperID,QuestionKind,Score,OrderID)values\n" +
                    "(@TestPaperID,'" + PublicFuction.CStrToSqlStr(htItem["QuestionKind" + i.ToString()].ToString()) + "','" +
                    PublicFuction.CStrToSqlStr(htItem["Score" + i.ToString()].ToString()) + "',@OrderID" + i.ToString() + ")\n");
                pl.addParameter("@OrderID" + i.ToString(), SqlDbType.Int, 0, htItem["OrderID" + i.ToString()].ToString());
				i++;
			}
            strSql.Append(sbSys);

			//赋值--组卷方法
			i=0;
			// Method rows are read by QuestionKind0, QuestionKind1 and so on. An empty
			// QuestionTypeID is stored as 0, matching QuestionMethodAdd.
			while (htMethod["QuestionKind"+i.ToString()] != null)
			{
                strSql.Append("Insert Into Exam_TestPaperQuestionMethod(TestPaperID,QuestionTypeID,KnowledgePoints,DifficultyLevel,QuestionKind,QuestionCount)values\n" +
                    "(@TestPaperID,'" + (htMethod["QuestionTypeID" + i.ToString()].ToString().Equals("") ? "0" : 
                    PublicFuction.CStrToSqlStr(htMethod["QuestionTypeID" + i.ToString()].ToString())) + "','" +
                    PublicFuction.CStrToSqlStr(htMethod["KnowledgePoints" + i.ToString()].ToString()) + "','" + 
                    PublicFuction.CStrToSqlStr(htMethod["DifficultyLevel" + i.ToString()].ToString()) + "','" +
                    PublicFuction.CStrToSqlStr(htMethod["QuestionKind" + i.ToString()].ToString()) + "','" +
                    PublicFuction.CStrToSqlStr(htMethod["QuestionCount" + i.ToString()].ToString()) + "')\n");
				i++;
			}
			// When Testee is "0", every active user with an account receives a message about the
			// new paper. ht must contain Testee and TestPaperName.
			if (ht["Testee"].ToString().Equals("0")) 	//如果开放考试，发待办工作提示所有用户参加考试
			{
				strSql.Append(" Insert Into System_TimeMessage(ToUserID,SendUserID,Content,Location,TypeID,WorkID,SendDateTime,WakeDateTime,BusinessDateTime,Remark)\n"+
					"Select UserID,@UserID,'试卷("+ PublicFuction.CStrToSqlStr(ht["TestPaperName"].ToString()) +")需要您参加考试',\n"+
					"'javascript:top.ProcessThirdMenu(''10053705|我的试卷|../OfficeManagement/ExamManager/MyTestPaperIndex.aspx'');',\n104032,@TestPaperID,GetDate(),GetDate(),GetDate(),'新增试卷' "+
					"From System_Users Where UserStatus=1 And Account Is Not Null \n");
			}

            // Runs the content-generation procedure for the new paper. It then sums the requested
            // QuestionCount across methods and counts the rows actually generated for PaperCountID
            // 1.
            strSql.Append("Exec HumanResource_Exam_TestPaperContent @UserID=@UserID ,@TestPaperID=@TestPaperID  \n Declare @QuestionCount bigint,@TotalQuestion bigint\n" +
                "Select  @QuestionCount=Sum(IsNull(QuestionCount,0)) From Exam_TestPaperQuestionMethod Where  TestPaperID=@TestPaperID \n" +
                "Select  @TotalQuestion=Count(*) From Exam_TestPaperContent Where  TestPaperID=@TestPaperID And PaperCountID=1 \n");
			// The generated count is stored on the paper, and both numbers are selected as the
			// batch's result row before commit.
			strSql.Append("Update Exam_TestPaper Set TotalQuestion=@TotalQuestion  Where ID=@TestPaperID \n Select @TotalQuestion As TotalQuestion,@QuestionCount As QuestionCount \nCommit Transaction");
			DataTable dtCount=new DataTable();
			rc=DataSource.Query(strSql.ToString(),pl,dtCount);
			
			// Returns "generated#requested", for example "18#20" when the bank supplied fewer
			// questions than the methods asked for, or "0#0" when no result row came back.
			return (dtCount.Rows.Count >0)? dtCount.Rows[0][0].ToString() +"#"+ dtCount.Rows[0][1].ToString():"0#0";
			
		}
		/// <summary>
		/// 修改
		/// </summary>
		/// <param name="ht"></param>
		/// <returns></returns>
		public ReturnCode Edit(Hashtable ht,long ID)
		{
			
			// Like Add, this throws if ht already holds UpdateUserID or UpdateTime. UpdateTime is
			// sent as the server's local time string.
			ht.Add("UpdateUserID", HttpContext.Current.Session["UserID"].ToString());
			ht.Add("UpdateTime", System.DateTime.Now.ToString());

			StringBuilder strSqlPart=new StringBuilder();
			string strSql="Begin Transaction \nUpdate Exam_TestPaper Set ";
			IDictionaryEnumerator htm=ht.GetEnumerator();
			while(htm.MoveNext())
			{
				// Column names are bracket-quoted and values single-quote-escaped. A value that is
				// blank after trimming becomes Null.
				strSqlPart.Append("\n " + QuoteColumnName(htm.Key.ToString()) + "=");
				if(! htm.Value.ToString().Trim().Equals(""))
				{
					strSqlPart.Append("'"+ htm.Value.ToString().Replace("'","''")+"',");
				}
				else
				{
					strSqlPart.Append("Null,");
				}
			}
			if(!strSqlPart.ToString().Equals(""))
			{
				strSql += strSqlPart.ToString().Substring(0,strSqlPart.ToString().Length-1)
					+" \n Where ID="+ID+" \n";
			}

			strSql+="Commit Transaction";
			ReturnCode rc=DataSource.Execute(strSql,null);
			return rc;
			
		}
		/// <summary>
		/// 修改
		/// </summary>
		/// <param name="ht"></param>
		/// <returns></returns>
		public string Edit(Hashtable ht,Hashtable htItem, Hashtable htMethod,long ID)
		{
			
			ht.Add("UpdateUserID", HttpContext.Current.Session["UserID"].ToString());
			ht.Add("UpdateTime", System.DateTime.Now.ToString());

			StringBuilder strSqlPart=new StringBuilder();
			// The paper's own fields are always updated; everything else below is conditional.
			string strSql="Begin Transaction \nUpdate Exam_TestPaper Set ";
			IDictionaryEnumerator htm=ht.GetEnumerator();
			while(htm.MoveNext())
			{
				
				strSqlPart.Append("\n " + QuoteColumnName(htm.Key.ToString()) + "=");
				if(! htm.Value.ToString().Trim().Equals(""))
				{
					strSqlPart.Append("'"+ htm.Value.ToString().Replace("'","''")+"',");
				}
				else
				{
					strSqlPart.Append("Null,");
				}
			}
			if(!strSqlPart.ToString().Equals(""))
			{
				strSql += strSqlPart.ToString().Substring(0,strSqlPart.ToString().Length-1)
					+" \n Where ID="+ID+" \n";
			}
			
			//赋值--试卷题型构成对象
			strSql +="Declare @TestPaperID bigint,@UserID bigint \n" +
				"Select  @TestPaperID="+ID+",@UserID="+HttpContext.Current.Session["UserID"].ToString()+" \n";
			//如果没有人参加考试，可以修改
			strSql += " IF Not Exists(Select * From Exam_UserTestPaper Where TestPaperID=@TestPaperID )\n Begin \n"+
				" Delete Exam_TestPaperQuestionKind Where TestPaperID=@TestPaperID \n";
			StringBuilder sbSys=new StringBuilder();
			ParameterList pl=new ParameterList();
			int i=0;
			// Same Score{i} and QuestionKind{i} numbering rules as Add; the old kind rows were
			// deleted just above, so these replace them.
			while (htItem["Score"+i.ToString()] != null)
			{
				sbSys.Append("Insert Into Exam_TestPaperQuestionKind(TestPaperID,QuestionKind,Score,OrderID)values\n" +
					"(@TestPaperID,'"+ PublicFuction.CStrToSqlStr(htItem["QuestionKind"+i.ToString()].ToString())  +"','"+ PublicFuction.CStrToSqlStr(htItem["Score"+i.ToString()].ToString()) 
					+"',@OrderID"+ i.ToString() +")\n");
				pl.addParameter("@OrderID"+i.ToString(),SqlDbType.Int,0,htItem["OrderID"+i.ToString()].ToString());
				i++;
			}
			strSql += sbSys;
			// Old method rows are deleted before the new ones are inserted, so the method list is
			// replaced, not merged.
			strSql += " Delete Exam_TestPaperQuestionMethod Where TestPaperID=@TestPaperID \n";

			//赋值--组卷方法
			i=0;
			while (htMethod["QuestionKind"+i.ToString()] != null)
			{
				strSql += "Insert Into Exam_TestPaperQuestionMethod(TestPaperID,QuestionTypeID,KnowledgePoints,DifficultyLevel,QuestionKind,QuestionCount)values\n" +
					"(@TestPaperID,'"+ (htMethod["QuestionTypeID"+i.ToString()].ToString().Equals("")? "0":PublicFuction.CStrToSqlStr(htMethod["QuestionTypeID"+i.ToString()].ToString())) +"','"+ PublicFuction.CStrToSqlStr(htMethod["KnowledgePoints"+i.ToString()].ToString())
					+"','"+ PublicFuction.CStrToSqlStr(htMethod["DifficultyLevel"+i.ToString()].ToString()) +"','"+ PublicFuction.CStrToSqlStr(htMethod["QuestionKind"+i.ToString()].ToString())
					+"','"+ PublicFuction.CStrToSqlStr(htMethod["QuestionCount"+i.ToString()].ToString()) +"')\n";
				i++;
			}
			strSql += "Exec HumanResource_Exam_TestPaperContent @UserID=@UserID ,@TestPaperID=@TestPaperID  \n Declare @QuestionCount bigint,@TotalQuestion bigint\n" +
				"Select  @QuestionCount=Sum(IsNull(QuestionCount,0)) From Exam_TestPaperQuestionMethod Where  TestPaperID=@TestPaperID \n" +
				"Select  @TotalQuestion=Count(*) From Exam_TestPaperContent Where  TestPaperID=@TestPaperID And PaperCountID=1 \n";
			strSql += "Update Exam_TestPaper Set TotalQuestion=@TotalQuestion  Where ID=@TestPaperID \n Select @TotalQuestion As TotalQuestion,@QuestionCount As QuestionCount \n End \nCommit Transaction";
			
			DataTable dtCount = new System.Data.DataTable();
			
			DataSource.Query(strSql,pl,dtCount);
			// Same "generated#requested" format as Add.
			return (dtCount.Rows.Count >0)? dtCount.Rows[0][0].ToString() +"#"+ dtCount.Rows[0][1].ToString():"0#0";
		}

		
		/// <summary>
		/// Registers the session user for one attempt of a paper copy and notifies the approvers.
		/// Nothing happens if that exact user, paper, copy and attempt row already exists, so
		/// repeated requests do not duplicate rows or messages.
		/// </summary>
		public ReturnCode App(long TestPaperID,long PaperCountID,long TestCount)
		{
   			ReturnCode rc = new ReturnCode();
   			string strSql="Declare @UserID bigint,@TestPaperID bigint,@PaperCountID bigint,@TestCount bigint \nSelect @UserID="+HttpContext.Current.Session["UserID"].ToString()+",@TestPaperID="+ TestPaperID +",@PaperCountID="+ PaperCountID+",@TestCount="+ TestCount+" \n";
			// New registrations start with TestStatus 1 and TotalScore 0. Messages go to active
			// users with accounts whose roles are listed in System_WakeSetup rows with WakeType
			// 11.
			strSql +="IF Not Exists(Select * From Exam_UserTestPaper Where UserID=@UserID And TestPaperID=@TestPaperID And PaperCountID=@PaperCountID And TestCount=@TestCount)\n" +
				"Begin \n  Insert Into Exam_UserTestPaper(UserID,TestPaperID,PaperCountID,TestCount,TestStatus,TotalScore) values \n  (@UserID,@TestPaperID,@PaperCountID,@TestCount,1,0)\n" +
				" Insert Into System_TimeMessage(ToUserID,SendUserID,Content,Location,TypeID,WorkID,SendDateTime,WakeDateTime,BusinessDateTime,Remark)\n"+
				"Select A.UserID,@UserID,A.UserName+'申请参加('+B.TestPaperName+')考试需要您进行审批',\n"+
				"'javascript:window.open(IPATH+''/OfficeManagement/ExamManager/TestPaperCheckUsers.aspx?ID="+ TestPaperID +"&TestPaperName='+B.TestPaperName+''');',\n"+
				"104032,@TestPaperID,GetDate(),GetDate(),GetDate(),'' "+
				"From System_Users A Left Join Exam_TestPaper B On B.ID="+ TestPaperID +" Where A.UserID IN( \n"+
				" Select UserID From System_RoleUser Where RoleID IN( \n"+
				" Select Roles From System_WakeSetup Where WakeType=11 \n"+
				" ) \n)\n And A.UserStatus=1 And A.Account Is Not Null \n" +
				"End \n";
			return DataSource.Execute(strSql,null);
		}
		/// <summary>
		/// 检测登陆人是否是被考人
		/// </summary>
		/// <param name="TestPaperID"></param>
		/// <returns></returns>
		public bool IsTestee(string TestPaperID)
		{
			bool flag = false;
			long vTestPaperID;
			long.TryParse(TestPaperID, out vTestPaperID);
			// Reuses Query, so the parsed ID is applied as an extra "And" condition on the paper
			// list.
			DataTable dt=Query(" AND a.ID = "+vTestPaperID);
			if(dt!=null && dt.Rows.Count>0)
			{
				// Returns true only when the paper exists and its Testee column is exactly "1"; an
				// unknown paper gives false.
				if(dt.Rows[0]["Testee"].ToString().Equals("1"))
				{
					flag=true;
				}
			}
			
			return flag;
		}

		/// <summary>
		/// 字段名加方括号分隔
		/// </summary>
		/// <param name="Name"></param>
		/// <returns></returns>
		private static string QuoteColumnName(string Name)
		{
			// Doubling any closing bracket keeps the name inside one bracketed identifier; for
			// example "a]b" becomes "[a]]b]".
			return "[" + Name.Replace("]", "]]") + "]";
		}
		/// <summary>
		/// 获取考试设置
		/// </summary>
		public class Config
		{
			/// <summary>
			/// 试卷选项
			/// </summary>
			/// <param name="TestPaperID"></param>
			public void Set(long TestPaperID)
			{
				//试卷的考试设定
				DataTable dt  = new TestPaper().Query(" And A.ID="+ TestPaperID);
				// Creates a separate TestPaper only to reuse its Query. An unknown paper ID leaves
				// both flags at their current values.
				if (dt.Rows.Count >0)
				{
					// Only the value "1" turns randomisation on; any other value, including null,
					// turns it off.
					QuestionRandom = dt.Rows[0]["QuestionRandom"].ToString().Equals("1");
					QuestionItemRandom = dt.Rows[0]["QuestionItemRandom"].ToString().Equals("1");
				}
			}
			
			/// <summary>
			/// Identifies the tester's paper record whose saved answers GetPaperContent loads;
			/// callers assign it directly, and Set does not change it.
			/// </summary>
			public long UserTestPaperID=0;
			
			/// <summary>
			/// 题的顺序是否随机
			/// </summary>
			public bool QuestionRandom=false;
			
			/// <summary>
			/// 问题的选项顺序是否随机
			/// </summary>
			public bool QuestionItemRandom=false;
			
		}
		
	}
}
