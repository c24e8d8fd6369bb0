// Applying, examinee management, taking an exam, marking.
using System;
using System.Data;
using System.Linq;
using System.Threading;
using ExamManagerLib;
using Xunit;

public class UserTestPaperTests : ExamTest
{
    private readonly UserTestPaper examinees = new UserTestPaper();
    private readonly UserTestPaperAnser answers = new UserTestPaperAnser();

    private DataRow Row(long userTestPaperID)
    {
        // Takes the first row of a query filtered on the examinee row ID, so an ID with no
        // matching row throws instead of returning null.
        return examinees.Query(" And A.ID=" + userTestPaperID).Rows[0];
    }

    /// <summary>
    /// Role 90 and the matching wake setup row give the paper's approval notice a recipient, which
    /// the last assertion checks is Teacher.
    /// </summary>
    [Fact]
    public void ApplyingOnceTellsTheApprovers()
    {
        Run("Insert Into System_WakeSetup(WakeType,Roles) Values(11,90) Insert Into System_RoleUser(RoleID,UserID) Values(90,@ID) Select 1", Teacher);
        long paper = ExamPaper();
        LogIn(Student);
        Assert.Equal(1, new TestPaper().App(paper, 1, 1).Code);
        // A second application also reports success but must not add a row, because the Single
        // call below fails on two rows.
        Assert.Equal(1, new TestPaper().App(paper, 1, 1).Code);
        DataRow row = examinees.MyQuery(" And A.TestPaperID=" + paper).Rows.Cast<DataRow>().Single();
        Assert.Equal(1, row["TestStatus"]);
        Assert.Equal(Student, row["UserID"]);
        // The notice is tied to the paper through WorkID, and its content ends with 审批.
        Assert.Equal(Teacher, Run("Select ToUserID From System_TimeMessage Where WorkID=@ID And Content Like '%审批'", paper));
    }

    [Fact]
    public void ExamineesAreArrangedApprovedAndRemoved()
    {
        long paper = ExamPaper();
        // True while Student is still among the users that can be arranged for this paper; it must
        // turn false once Student is arranged.
        Func<bool> studentFree = () => examinees.QueryArrangeUsers(paper.ToString(), null).Rows.Cast<DataRow>().Any(r => (long)r["ID"] == Student);
        object logged = Run("Select Count(*) From System_OperationLog Where UserID=@ID", Teacher);
        Assert.True(studentFree());
        examinees.ArrangeUserID(Student.ToString(), (int)paper, "2026-02-01", "2026-02-02");
        // Arranging Student again with later plan times replaces the earlier arrangement: there
        // are exactly two rows, both with status 2 and the later begin time.
        Assert.Equal("安排考生成功！", examinees.ArrangeUserID(Student + "," + Outsider, (int)paper, "2026-03-01 08:00", "2026-03-01 10:00"));
        Assert.False(studentFree());
        DataRow[] rows = examinees.Query(" And A.TestPaperID=" + paper).Rows.Cast<DataRow>().ToArray();
        Assert.Equal(new object[] { 2, 2 }, rows.Select(r => r["TestStatus"]));
        Assert.All(rows, r => Assert.Equal(new DateTime(2026, 3, 1, 8, 0, 0), r["PlanExamBeginDate"]));
        // The arranging user is recorded as the checker on the rows.
        Assert.Equal("teacher", rows[0]["CheckUserName"]);
        long id = (long)rows.Single(r => (long)r["UserID"] == Student)["ID"];
        Assert.Equal("100§考试报名审核成功！", examinees.CheckUsers(id.ToString()));
        // Checking creates a timed message whose WorkID is the examinee row ID, and that message's
        // ID is stored back in WakeID.
        Assert.Equal(Run("Select ID From System_TimeMessage Where TypeID=10053705 And WorkID=@ID", id), Row(id)["WakeID"]);
        Assert.Equal("100§删除成功！", examinees.Del(id.ToString()));
        Assert.Empty(examinees.MyQuery(" And A.ID=" + id).Rows);
        // The two arrangements, the check and the delete together add four log rows for Teacher.
        Assert.Equal((long)logged + 4, Run("Select Count(*) From System_OperationLog Where UserID=@ID", Teacher));
    }

    [Fact]
    public void IdListsKeepOnlyIDs()
    {
        long paper = ExamPaper();
        examinees.ArrangeUserID(Student + "," + Outsider, (int)paper, "2026-01-01", "2026-01-02");
        long[] ids = examinees.Query(" And A.TestPaperID=" + paper).Rows.Cast<DataRow>().Select(r => (long)r["ID"]).ToArray();
        // Quotes and non-numeric pieces in the ID list are dropped, so only ids[0] is checked and
        // the other row keeps a null WakeID.
        Assert.StartsWith("100§", examinees.CheckUsers("'" + ids[0] + "',x,1=1"));
        Assert.Equal(DBNull.Value, Row(ids[1])["WakeID"]);
        // Likewise only the numeric ID in the delete list takes effect, so exactly ids[1]
        // survives.
        Assert.StartsWith("100§", examinees.Del(ids[0] + ",0) Or (1=1,abc"));
        Assert.Equal(new[] { ids[1] }, examinees.Query(" And A.TestPaperID=" + paper).Rows.Cast<DataRow>().Select(r => (long)r["ID"]));
    }

    [Fact]
    public void ExamIsTakenAndObjectiveAnswersMarkedAtOnce()
    {
        // exam[0] is the paper whose content is read and exam[1] the examinee row, which has
        // status 3 once begun.
        long[] exam = BeginExam();
        Assert.Equal(3, Row(exam[1])["TestStatus"]);
        DataRow[] content = Content(exam[0]).Rows.Cast<DataRow>().ToArray();
        Assert.Equal(1, answers.Anser((long)content[0]["ID"], exam[1], "B").Code);
        Assert.Equal(1, answers.Anser((long)content[1]["ID"], exam[1], "A、B").Code);
        Assert.Equal(1, answers.Anser((long)content[2]["ID"], exam[1], "要点").Code);
        Func<object[]> scores = () => answers.Query(" And A.UserTestPaperID=" + exam[1] + " Order By A.TestPaperContentID").Rows
            .Cast<DataRow>().Select(r => r["TesterScore"] + "/" + r["IsCorrect"] + "/" + r["IsCheck"]).ToArray<object>();
        // Objective items are marked on answering, with a correct choice getting 5 and IsCheck 1
        // and a wrong one getting 0 and still IsCheck 1, while the essay stays unchecked.
        Assert.Equal(new object[] { "5/1/1", "0/0/1", "0/0/0" }, scores());
        // Lowercase letters with a comma and space are accepted, and re-answering overwrites the
        // item's row instead of adding one, so there are still three rows.
        Assert.Equal(1, answers.Anser((long)content[1]["ID"], exam[1], "a, c").Code);
        Assert.Equal(new object[] { "5/1/1", "5/1/1", "0/0/0" }, scores());
        Assert.Equal(1, examinees.ExamFinish(exam[1]).Code);
        DataRow row = Row(exam[1]);
        Assert.Equal(4, row["TestStatus"]);
        // The total is 5 + 5 + 0 = 10, and finishing moves the status to 4.
        Assert.Equal(10.0, row["TotalScore"]);
        Assert.NotEqual(DBNull.Value, row["ExamEndDate"]);
    }

    [Fact]
    public void SecondBeginKeepsTheFirstBeginTime()
    {
        long[] exam = BeginExam();
        DateTime first = (DateTime)Row(exam[1])["ExamBeginDate"];
        // Waits past one second so that a fresh begin time would differ even at second precision.
        Thread.Sleep(1100);
        DateTime again;
        Assert.Equal(1, examinees.ExamBegin(exam[1], out again).Code);
        Assert.Equal(first, again);
        Assert.Equal(first, Row(exam[1])["ExamBeginDate"]);
    }

    [Fact]
    public void EssayIsMarkedAndTheTotalMadeFinal()
    {
        long[] exam = BeginExam();
        DataRow[] content = Content(exam[0]).Rows.Cast<DataRow>().ToArray();
        answers.Anser((long)content[0]["ID"], exam[1], "B");
        answers.Anser((long)content[2]["ID"], exam[1], "要点");
        Assert.Equal(1, examinees.ExamFinish(exam[1]).Code);
        LogIn(Teacher);
        DataRow open = answers.Query(" And A.UserTestPaperID=" + exam[1] + " And A.IsCheck=0").Rows.Cast<DataRow>().Single();
        Assert.Equal(content[2]["ID"], open["TestPaperContentID"]);
        Assert.Equal(1, answers.Tester((long)content[2]["ID"], exam[1], "8").Code);
        // Content[1] was never answered, but marking it still gives it a checked row, which makes
        // three checked rows below.
        Assert.Equal(1, answers.Tester((long)content[1]["ID"], exam[1], "0").Code);
        Assert.Equal(1, examinees.ExamCheckFinish(exam[1]).Code);
        DataRow row = Row(exam[1]);
        Assert.Equal(5, row["TestStatus"]);
        // The total is 5 from the objective item, 8 from the essay and 0 from the unanswered item,
        // so 13, with status 5 and Teacher as checker.
        Assert.Equal(13.0, row["TotalScore"]);
        Assert.Equal(Teacher, row["CheckUserID"]);
        Assert.Equal(3, answers.Query(" And A.UserTestPaperID=" + exam[1] + " And A.IsCheck=1").Rows.Count);
    }

    [Fact]
    public void ProceduresRefuseWhatTheStatusOrUserForbids()
    {
        long[] exam = BeginExam();
        long first = (long)Content(exam[0]).Rows[0]["ID"];
        LogIn(Outsider);
        // Code -92 means refused: here it is an answer by a user who is not the examinee.
        Assert.Equal(-92, answers.Anser(first, exam[1], "B").Code);
        Assert.Equal(-92, examinees.ExamFinish(exam[1]).Code);
        LogIn(Teacher);
        // The teacher can neither mark nor finish checking while the exam is unfinished.
        Assert.Equal(-92, answers.Tester(first, exam[1], "5").Code);
        Assert.Equal(-92, examinees.ExamCheckFinish(exam[1]).Code);
        LogIn(Student);
        Assert.Equal(1, examinees.ExamFinish(exam[1]).Code);
        // After finishing, the examinee can no longer answer, no answer row is stored and the
        // status stays at 4.
        Assert.Equal(-92, answers.Anser(first, exam[1], "B").Code);
        Assert.Empty(answers.Query(" And A.UserTestPaperID=" + exam[1]).Rows);
        Assert.Equal(4, Row(exam[1])["TestStatus"]);
    }
}
