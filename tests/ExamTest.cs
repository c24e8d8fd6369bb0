// Shared by the tests: db/ExamManager.sql loaded once into the fresh database that EXAM_DB names,
// the host program's departments and users, a page's session, and the rows the tests start from,
// made through ExamManagerLib's own classes.
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Web;
using System.Web.SessionState;
using COSystemLib;
using COSystemLib.Base;
using ExamManagerLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class ExamTest
{
    protected static readonly long Department, OtherDepartment, Teacher, Student, Outsider;

    static ExamTest()
    {
        ReturnCode rc = DataSource.Execute(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ExamManager.sql")));
        if (rc.Code != 1) throw new Exception("db/ExamManager.sql: " + rc.Summary);
        const string department = "Insert Into System_Department(DepartmentName) Values(@Text) Select SCOPE_IDENTITY()";
        Department = Convert.ToInt64(Run(department, 0, "教务处"));
        OtherDepartment = Convert.ToInt64(Run(department, 0, "后勤处"));
        const string user = "Insert Into System_Users(Account,UserName,DepartmentID) Values(@Text,@Text,@ID) Select SCOPE_IDENTITY()";
        Teacher = Convert.ToInt64(Run(user, Department, "teacher"));
        Student = Convert.ToInt64(Run(user, Department, "student"));
        Outsider = Convert.ToInt64(Run(user, OtherDepartment, "outsider"));
    }

    protected ExamTest()
    {
        LogIn(Teacher);
    }

    protected static void LogIn(long userID, string manageDepartmentsID = "")
    {
        HttpContext ctx = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
        SessionStateUtility.AddHttpSessionStateToContext(ctx, new HttpSessionStateContainer("id", new SessionStateItemCollection(),
            new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
        HttpContext.Current = ctx;
        ctx.Session["UserID"] = userID.ToString();
        ctx.Session["DepartmentID"] = Department.ToString();
        ctx.Session["ManageDepartmentsID"] = manageDepartmentsID;
    }

    /// <summary>Runs new SQL (the host program's rows, or what no query of the library shows)
    /// with @ID and @Text bound; returns the first value it selects.</summary>
    protected static object Run(string sql, long id, string text = "")
    {
        ParameterList pl = new ParameterList();
        pl.addParameter("@ID", SqlDbType.BigInt, 0, id.ToString());
        pl.addParameter("@Text", SqlDbType.VarChar, 400, text);
        DataTable dt = new DataTable();
        Assert.Equal(1, DataSource.Query(sql, pl, dt).Code);
        return dt.Rows[0][0];
    }

    protected static long NewType(string name, long parentID = 0)
    {
        QuestionType types = new QuestionType();
        Assert.Equal(1, types.Add(name, parentID).Code);
        DataTable dt = types.FindAll();
        return (long)dt.Rows[dt.Rows.Count - 1]["ID"];
    }

    /// <summary>A question worth 5 with its options given as text, IsAnswer pairs; returns its ID.</summary>
    protected static long AddQuestion(long typeID, int kind, string answer, params string[] options)
    {
        Hashtable ht = new Hashtable { { "QuestionTypeID", typeID.ToString() }, { "QuestionKind", kind.ToString() },
            { "QuestionContent", "题" + kind }, { "Answer", answer }, { "Score", "5" }, { "KnowledgePoints", "网络" } };
        Hashtable items = new Hashtable();
        for (int i = 0; i < options.Length / 2; i++)
        {
            items["QuestionContent" + i] = options[2 * i];
            items["IsAnswer" + i] = options[2 * i + 1];
        }
        Assert.Equal(1, new Question().Add(ht, items).Code);
        return (long)new Question().Query(" And A.QuestionTypeID=" + typeID).Rows[0]["ID"];
    }

    /// <summary>A closed paper checked by the teacher: kind i scores 5 (essays 10) and draws count
    /// questions of the type (0: any type); returns its ID.</summary>
    protected static long NewPaper(long typeID, int count, params int[] kinds)
    {
        Hashtable ht = new Hashtable { { "TestPaperName", "试卷" + typeID }, { "Testee", "1" }, { "CheckUserID", Teacher.ToString() } };
        Hashtable htItem = new Hashtable(), htMethod = new Hashtable();
        for (int i = 0; i < kinds.Length; i++)
        {
            htItem["QuestionKind" + i] = htMethod["QuestionKind" + i] = kinds[i].ToString();
            htItem["Score" + i] = kinds[i] == 4 ? "10" : "5";
            htItem["OrderID" + i] = i.ToString();
            htMethod["QuestionTypeID" + i] = typeID == 0 ? "" : typeID.ToString();
            htMethod["KnowledgePoints" + i] = htMethod["DifficultyLevel" + i] = "";
            htMethod["QuestionCount" + i] = count.ToString();
        }
        new TestPaper().Add(ht, htItem, htMethod);
        return (long)new TestPaper().Query(null).Rows[0]["ID"];
    }

    /// <summary>A paper of a single-choice (B right), a multiple-choice (A、C right) and an essay question.</summary>
    protected static long ExamPaper()
    {
        long type = NewType("考试");
        AddQuestion(type, 1, "", "甲", "0", "乙", "1", "丙", "0");
        AddQuestion(type, 2, "", "甲", "1", "乙", "0", "丙", "1");
        AddQuestion(type, 4, "\"要点\"");
        return NewPaper(type, 1, 1, 2, 4);
    }

    /// <summary>ExamPaper arranged for the student, who has begun it: {paper ID, examinee's paper ID}.</summary>
    protected static long[] BeginExam()
    {
        long paper = ExamPaper();
        UserTestPaper examinees = new UserTestPaper();
        examinees.ArrangeUserID(Student.ToString(), (int)paper, "2026-01-01", "2026-12-31");
        long id = (long)examinees.Query(" And A.TestPaperID=" + paper).Rows[0]["ID"];
        LogIn(Student);
        DateTime begin;
        Assert.Equal(1, examinees.ExamBegin(id, out begin).Code);
        return new[] { paper, id };
    }

    /// <summary>The paper's content rows in kind order.</summary>
    protected static DataTable Content(long paperID)
    {
        return new TestPaper().QueryPaperContent(" And A.TestPaperID=" + paperID + " \n");
    }
}
