// Question types, the type tree, the question bank, practice JSON, import, error log.
using System.Collections;
using System.Data;
using System.Linq;
using COSystemLib.Base;
using ExamManagerLib;
using Xunit;

/// <summary>
/// Runs ExamManagerLib's question classes against the database: the type tree, questions and their
/// options, department filtering, practice JSON, import, the error log and rollback. Each test
/// makes its own types and filters every query by their IDs, so rows left by other tests do not
/// change the counts.
/// </summary>
public class QuestionTests : ExamTest
{
    [Fact]
    public void QuestionTypesAreAddedRenamedAndDeleted()
    {
        QuestionType types = new QuestionType();
        long top = NewType("语文");
        long child = NewType("古诗", top);
        // A child of a top-level type is on layer 2.
        DataRow row = types.Query(" And A.ID=" + child + " ").Rows[0];
        Assert.Equal(2, row["Layer"]);
        Assert.Equal(top, row["ParentID"]);
        Assert.Equal(child, types.Query(" And A.ParentID=" + top + " And A.Layer=A.Layer").Rows[0]["ID"]);
        Assert.Equal(1, types.Edit("唐诗", child).Code);
        Assert.Equal("唐诗", types.Query(" And A.ID=" + child + " ").Rows[0]["QuestionTypeName"]);
        Assert.Equal(1, types.Del(child).Code);
        Assert.Empty(types.Query(" And A.ID=" + child + " ").Rows);
        Assert.Contains(types.FindAll().Rows.Cast<DataRow>(), r => (long)r["ID"] == top);
    }

    [Fact]
    public void TypeWithChildrenIsNotDeleted()
    {
        long top = NewType("数学");
        NewType("代数", top);
        // The return code is not checked; the test only needs the parent row to survive.
        new QuestionType().Del(top);
        Assert.Single(new QuestionType().Query(" And A.ID=" + top + " ").Rows);
    }

    [Fact]
    public void TreeNestsThreeLevels()
    {
        long a = NewType("物理"), b = NewType("力学", a), c = NewType("牛顿定律", b);
        QuestionTree tree = new QuestionTree();
        QuestionItem top = tree.Root.Childs.Single(i => i.ID == a);
        Assert.True(top.hasChild);
        // Walks a → b → c through single children.
        Assert.Equal(c, top.Childs.Single().Childs.Single().ID);
        Assert.Equal("牛顿定律", tree.findById((int)c).Name);
        Assert.False(tree.findById((int)c).hasChild);
        Assert.Equal(b, tree.findParentById((int)c).ID);
        // A top-level type's parent is the root, which findParentById reports as null.
        Assert.Null(tree.findParentById((int)a));
    }

    [Fact]
    public void QuestionsAreAddedEditedAndQueried()
    {
        long type = NewType("网络");
        // Multiple choice (kind 2) with options 甲, 乙, 丙 flagged 1, 0, 1.
        long id = AddQuestion(type, 2, "", "甲", "1", "乙", "0", "丙", "1");
        Question q = new Question();
        DataRow row = q.Query(" And A.QuestionTypeID=" + type).Rows[0];
        Assert.Equal(3, row["QuestionItemCount"]);
        Assert.Equal("多选题", row["QuestionKindName"]);
        Assert.Equal("网络", row["QuestionTypeName"]);
        // Edit replaces the whole option set: afterwards only 丁 remains and the count falls from 3
        // to 1.
        Assert.Equal(1, q.Edit(new Hashtable { { "QuestionContent", "新题" } }, new Hashtable { { "QuestionContent0", "丁" }, { "IsAnswer0", "1" } }, id).Code);
        row = q.Query(" And A.ID=" + id).Rows[0];
        Assert.Equal("新题", row["QuestionContent"]);
        Assert.Equal(1, row["QuestionItemCount"]);
        Assert.Equal("丁", q.QueryItem(" And A.QuestionID=" + id).Rows.Cast<DataRow>().Single()["QuestionContent"]);
        Assert.Equal(1, q.QueryKindCount(" And A.QuestionTypeID=" + type));
        DataRow points = q.QueryKnowledgePoints(" And A.QuestionTypeID=" + type).Rows[0];
        Assert.Equal("网络", points["KnowledgePoints"]);
        Assert.Equal(1L, points["Count"]);
    }

    [Fact]
    public void QueriesKeepToTheManagedDepartments()
    {
        long type = NewType("部门");
        // Outsider makes the question and paper and is arranged onto it. The teacher sees them
        // only once OtherDepartment is among the managed departments.
        LogIn(Outsider);
        AddQuestion(type, 4, "答");
        long paper = NewPaper(type, 1, 4);
        new UserTestPaper().ArrangeUserID(Outsider.ToString(), (int)paper, "2026-01-01", "2026-01-02");
        string byType = " And A.QuestionTypeID=" + type, byPaper = " And A.TestPaperID=" + paper;

        LogIn(Teacher, Department.ToString());
        Assert.Empty(new Question().Query(byType).Rows);
        Assert.Empty(new UserTestPaper().Query(byPaper).Rows);
        Assert.DoesNotContain(new UserTestPaper().QueryArrangeUsers("0", null).Rows.Cast<DataRow>(), r => (long)r["ID"] == Outsider);
        LogIn(Teacher, Department + "," + OtherDepartment);
        Assert.Single(new Question().Query(byType).Rows);
        Assert.Single(new UserTestPaper().Query(byPaper).Rows);
        Assert.Contains(new UserTestPaper().QueryArrangeUsers("0", null).Rows.Cast<DataRow>(), r => (long)r["ID"] == Outsider);
    }

    [Fact]
    public void GetQuestionShowsOptionsAndAnswers()
    {
        long type = NewType("练习");
        AddQuestion(type, 1, "", "甲", "0", "乙", "1");
        AddQuestion(type, 2, "", "甲", "1", "乙", "0", "丙", "1");
        AddQuestion(type, 3, "", "北京", "1");
        AddQuestion(type, 4, "要点<1>");
        string json = new Question().GetQuestion(new Question().Query(" And A.QuestionTypeID=" + type), 0);
        Assert.StartsWith("{Question:{Count:4,Index:0,Item:[{QuestionID:", json);
        Assert.Contains("QuestionKindName:\"问答题\"", json);
        // An essay answer is HTML-encoded (< becomes &lt;) and has no option list.
        Assert.Contains("Answer:\"要点&lt;1&gt;\",TesterAnswer:\"\",Item:null}", json);
        Assert.Contains("Answer:\"北京\",TesterAnswer:\"\",Item:[{ID:", json);
        // Answer letters follow option order: 甲1 乙0 丙1 gives A、C, and the single choice 甲0 乙1
        // gives B.
        Assert.Contains("Answer:\"A、C\"", json);
        Assert.Contains("Answer:\"B\"", json);
    }

    [Fact]
    public void GetQuestionClampsTheIndex()
    {
        long type = NewType("索引");
        AddQuestion(type, 4, "一");
        AddQuestion(type, 4, "二");
        DataTable dt = new Question().Query(" And A.QuestionTypeID=" + type);
        // With two rows, index 9 is clamped to the last (1) and −3 to the first (0).
        Assert.Contains("Index:1,", new Question().GetQuestion(dt, 9));
        Assert.Contains("Index:0,", new Question().GetQuestion(dt, -3));
    }

    [Fact]
    public void ImportAddsAQuestionWithItsOptions()
    {
        long type = NewType("导入");
        // Answer gives letters; Items gives the option texts split on |, so option B has the text
        // "3".
        Hashtable ht = new Hashtable { { "QuestionTypeID", type.ToString() }, { "QuestionKind", "2" },
            { "QuestionContent", "哪些是偶数？" }, { "Answer", "A,C" }, { "Items", "2|3|4" }, { "Score", "5" } };
        Assert.Equal(1, new Question().Import(ht).Code);
        DataTable dt = new Question().Query(" And A.QuestionTypeID=" + type);
        Assert.Equal(3, dt.Rows[0]["QuestionItemCount"]);
        string json = new Question().GetQuestion(dt, 0);
        Assert.Contains("Answer:\"A、C\"", json);
        Assert.Contains("QuestionContent:\"3\"", json);
    }

    [Fact]
    public void ErrorLogShowsTheUsersOwnRows()
    {
        // The trailing SELECT returns the new row's ID; the arguments fill @ID and @Text in that
        // order.
        const string sql = "Insert Into Wygl_Charge_CalcError(UserID,ChargeItemTypeID) Values(@ID,@Text) Select SCOPE_IDENTITY()";
        object mine = Run(sql, Teacher, "7");
        Run(sql, Teacher, "8");
        Run(sql, Student, "7");
        // Of the three rows only the Teacher's row with 7 comes back, so rows of other users are
        // filtered out.
        Assert.Equal(mine, new Question().queryErrorLog(null, "7").Rows.Cast<DataRow>().Single()["ID"]);
        Assert.Equal(2, new Question().queryErrorLog(" ", null).Rows.Count);
    }

    [Fact]
    public void FailingBatchLeavesNothingBehind()
    {
        long type = NewType("回滚");
        Hashtable ht = new Hashtable { { "QuestionTypeID", type.ToString() }, { "QuestionKind", "1" }, { "QuestionContent", "题" } };
        // "是" is not an integer, so inserting the option fails. The question inserted before it in
        // the same batch must be rolled back too.
        ReturnCode rc = new Question().Add(ht, new Hashtable { { "QuestionContent0", "甲" }, { "IsAnswer0", "是" } });
        Assert.Equal(-1, rc.Code);
        Assert.Contains("integer", rc.Summary);
        Assert.Empty(new Question().Query(" And A.QuestionTypeID=" + type).Rows);
    }
}
