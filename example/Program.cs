// The calling page's part, and no more: a logged-in session, the database loaded, the host
// program's own users, then the main flow of an exam through ExamManagerLib's classes.
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Web;
using System.Web.SessionState;
using COSystemLib;
using COSystemLib.Base;
using ExamManagerLib;

/// <summary>
/// Runs one exam end to end on a simulated web session. It loads the schema, adds a host department
/// with a teacher and a student, then, as the teacher, builds a two-level question type tree, one
/// question of each kind 1 to 4, and a paper drawing one question per kind, and arranges that paper
/// for the student. LogIn then switches the session to the student to begin, answer and finish the
/// exam, and back to the teacher to mark the unchecked answers and close checking. Show prints each
/// call's ReturnCode, so a failed step is printed and the flow goes on.
/// </summary>
class Program
{
    static void Main()
    {
        // A hand-built HttpContext with an in-process session gives HttpContext.Current.Session
        // outside a web server; SystemOperationLog reads Session["UserID"] from it.
        HttpContext ctx = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
        SessionStateUtility.AddHttpSessionStateToContext(ctx, new HttpSessionStateContainer("id", new SessionStateItemCollection(),
            new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
        HttpContext.Current = ctx;

        Show("load db/ExamManager.sql", DataSource.Execute(File.ReadAllText("db/ExamManager.sql")));
        // @Name is bound to both DepartmentName and AncestorName, so the department is its own
        // ancestor, with OrderStr '01'.
        long department = HostRow("Insert Into System_Department(DepartmentName,AncestorName,OrderStr) Values(@Name,@Name,'01')", "教务处");
        long teacher = HostUser("teacher", "王老师", department);
        long student = HostUser("student", "李同学", department);
        LogIn(teacher, department);

        QuestionType types = new QuestionType();
        Show("QuestionType.Add 计算机基础", types.Add("计算机基础", 0));
        // Takes the ID of the first row the query returns among the top-level types (ParentID=0).
        long top = (long)types.Query(" And A.ParentID=0 ").Rows[0]["ID"];
        Show("QuestionType.Add 网络 under it", types.Add("网络", top));
        QuestionTree tree = new QuestionTree();
        foreach (QuestionItem item in tree.Root.Childs)
            foreach (QuestionItem child in item.Childs)
                Console.WriteLine("tree: " + item.ID + " " + item.Name + " > " + child.ID + " " + child.Name + " (layer " + child.Layer + ")");

        // The first child of the first top-level item, which is the type the two-level tree was
        // built to contain.
        long typeID = tree.Root.Childs[0].Childs[0].ID;
        // Options come as text and IsAnswer pairs: kind 1 has one right option (the second), kind
        // 2 two, kind 3 one option holding the blank's answer, and kind 4 none, with its reference
        // answer passed as answer.
        AddQuestion(typeID, 1, "TCP 属于哪一层？", "", "网络层", "0", "传输层", "1", "应用层", "0");
        AddQuestion(typeID, 2, "哪些是私有地址？", "", "10.0.0.1", "1", "8.8.8.8", "0", "192.168.1.1", "1");
        AddQuestion(typeID, 3, "HTTP 默认端口是____。", "", "80", "1");
        AddQuestion(typeID, 4, "简述三次握手。", "SYN, SYN-ACK, ACK");
        DataTable questions = new Question().Query(" And A.QuestionTypeID=" + typeID + " \n");
        Console.WriteLine("Question.Query: " + questions.Rows.Count + " questions");
        Console.WriteLine("Question.GetQuestion(1): " + new Question().GetQuestion(questions, 1));

        TestPaper paper = new TestPaper();
        Hashtable ht = new Hashtable { { "TestPaperName", "网络基础测验" }, { "Testee", "1" }, { "CheckUserID", teacher.ToString() } };
        Hashtable kinds = new Hashtable(), methods = new Hashtable();
        // For i = 0..3, paper row i is kind i+1, worth 5, or 10 when i is 3, in order i; its draw
        // rule takes 1 question of that kind from typeID, with KnowledgePoints and DifficultyLevel
        // left empty.
        for (int i = 0; i < 4; i++)
        {
            kinds["QuestionKind" + i] = (i + 1).ToString(); kinds["Score" + i] = i < 3 ? "5" : "10"; kinds["OrderID" + i] = i.ToString();
            methods["QuestionKind" + i] = (i + 1).ToString(); methods["QuestionTypeID" + i] = typeID.ToString();
            methods["KnowledgePoints" + i] = ""; methods["DifficultyLevel" + i] = ""; methods["QuestionCount" + i] = "1";
        }
        Console.WriteLine("TestPaper.Add (TotalQuestion#QuestionCount): " + paper.Add(ht, kinds, methods));
        // Add returns text, not the new ID, so the paper is found again by its name.
        long paperID = (long)paper.Query(" And A.TestPaperName='网络基础测验' ").Rows[0]["ID"];
        paper.config.Set(paperID);
        Console.WriteLine("TestPaper.GetPaperContent (practice): " + paper.GetPaperContent(paperID, 1));

        UserTestPaper examinees = new UserTestPaper();
        Console.WriteLine("UserTestPaper.ArrangeUserID: " + examinees.ArrangeUserID(student.ToString(), (int)paperID, "2026-12-01 08:00", "2026-12-31 18:00"));
        long userPaperID = (long)examinees.Query(" And A.TestPaperID=" + paperID).Rows[0]["ID"];
        Console.WriteLine("UserTestPaper.CheckUsers: " + examinees.CheckUsers(userPaperID.ToString()));

        LogIn(student, department);
        DateTime begin;
        Show("UserTestPaper.ExamBegin", examinees.ExamBegin(userPaperID, out begin));
        Console.WriteLine("  began at " + begin.ToString("yyyy-MM-dd HH:mm:ss"));
        // Indexed by QuestionKind, so slot 0 is never used; kind 1 answers "B", the second option,
        // which was marked right.
        string[] answers = { "", "B", "A、B", "80", "客户端发 SYN，服务端回 SYN-ACK，客户端再发 ACK。" };
        foreach (DataRow row in paper.QueryPaperContent(" And A.TestPaperID=" + paperID + " \n").Rows)
            Show("UserTestPaperAnser.Anser " + row["QuestionKindName"] + " " + answers[(int)row["QuestionKind"]],
                new UserTestPaperAnser().Anser((long)row["ID"], userPaperID, answers[(int)row["QuestionKind"]]));
        Show("UserTestPaper.ExamFinish", examinees.ExamFinish(userPaperID));
        // Unlike the practice call above, this call runs with ExamFlag 1 and the examinee's paper
        // set in config.
        paper.ExamFlag = 1;
        paper.config.UserTestPaperID = userPaperID;
        Console.WriteLine("TestPaper.GetPaperContent (exam): " + paper.GetPaperContent(paperID, 1));

        LogIn(teacher, department);
        UserTestPaperAnser marking = new UserTestPaperAnser();
        // Every answer row of this examinee's paper still at IsCheck=0 is given 8 through Tester.
        foreach (DataRow row in marking.Query(" And A.UserTestPaperID=" + userPaperID + " And A.IsCheck=0 ").Rows)
            Show("UserTestPaperAnser.Tester essay 8", marking.Tester((long)row["TestPaperContentID"], userPaperID, "8"));
        Show("UserTestPaper.ExamCheckFinish", examinees.ExamCheckFinish(userPaperID));
        DataRow result = examinees.Query(" And A.ID=" + userPaperID).Rows[0];
        Console.WriteLine("examinee's paper: " + result["UserName"] + " " + result["TestPaperName"] + " status " + result["TestStatus"]
            + " total " + result["TotalScore"] + " of " + result["TotalPaperScore"] + ", checked by " + result["CheckUserName"]);
    }

    /// <summary>
    /// ManageDepartmentsID is set to the user's own department, the same value as DepartmentID.
    /// </summary>
    static void LogIn(long userID, long departmentID)
    {
        HttpContext.Current.Session["UserID"] = userID.ToString();
        HttpContext.Current.Session["DepartmentID"] = departmentID.ToString();
        HttpContext.Current.Session["ManageDepartmentsID"] = departmentID.ToString();
    }

    static void AddQuestion(long typeID, int kind, string content, string answer, params string[] options)
    {
        Hashtable ht = new Hashtable { { "QuestionTypeID", typeID.ToString() }, { "QuestionKind", kind.ToString() },
            { "QuestionContent", content }, { "Answer", answer }, { "Score", "5" }, { "DifficultyLevel", "1" } };
        Hashtable items = new Hashtable();
        // Length / 2 is integer division, so an odd trailing option with no IsAnswer is ignored;
        // for example, 5 strings make 2 options.
        for (int i = 0; i < options.Length / 2; i++)
        {
            items["QuestionContent" + i] = options[2 * i];
            items["IsAnswer" + i] = options[2 * i + 1];
        }
        Show("Question.Add " + content, new Question().Add(ht, items));
    }

    // The host program's own data, which ExamManagerLib only reads.
    static long HostRow(string sql, string name, long departmentID = 0, string account = null)
    {
        // All three parameters are bound on every call, even when the SQL uses only some of them;
        // a department row gets departmentID 0 and a null account.
        ParameterList pl = new ParameterList();
        pl.addParameter("@Name", SqlDbType.VarChar, 100, name);
        pl.addParameter("@DepartmentID", SqlDbType.BigInt, 0, departmentID.ToString());
        pl.addParameter("@Account", SqlDbType.VarChar, 50, account);
        DataTable dt = new DataTable();
        // The appended Select makes the batch's first result set the new row's identity, which is
        // read from dt.Rows[0][0].
        Show("host data " + name, DataSource.Query(sql + " Select SCOPE_IDENTITY()", pl, dt));
        return Convert.ToInt64(dt.Rows[0][0]);
    }

    static long HostUser(string account, string name, long departmentID)
    {
        return HostRow("Insert Into System_Users(Account,UserName,DepartmentID) Values(@Account,@Name,@DepartmentID)", name, departmentID, account);
    }

    static void Show(string step, ReturnCode rc)
    {
        // The Summary is added only when it is not empty, so a success prints just its Code.
        Console.WriteLine(step + ": Code " + rc.Code + (string.IsNullOrEmpty(rc.Summary) ? "" : " " + rc.Summary));
    }
}
