// Test paper setup, paper content JSON, swapping a question.
using System.Collections;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using COSystemLib.Base;
using ExamManagerLib;
using Xunit;

/// <summary>
/// Runs ExamManagerLib's test paper classes: adding and editing papers with kind scores and drawing
/// rules, paper content JSON in practice, exam and review modes, random ordering, and swapping a
/// drawn question. Papers are built from types and questions that each test makes itself, and the
/// results are checked through the drawn content rows.
/// </summary>
public class TestPaperTests : ExamTest
{
    [Fact]
    public void PaperIsAddedWithKindsMethodsAndDrawnContent()
    {
        long type = NewType("组卷");
        AddQuestion(type, 1, "", "甲", "1", "乙", "0");
        AddQuestion(type, 1, "", "甲", "0", "乙", "1");
        AddQuestion(type, 2, "", "甲", "1", "乙", "1");
        AddQuestion(type, 4, "答");
        Hashtable ht = new Hashtable { { "TestPaperName", "开放试卷" }, { "Testee", "0" } };
        // Kind settings are indexed from 0: kind 1 scores 3 and kind 2 scores 4.
        Hashtable kinds = new Hashtable { { "QuestionKind0", "1" }, { "Score0", "3" }, { "OrderID0", "1" },
            { "QuestionKind1", "2" }, { "Score1", "4" }, { "OrderID1", "2" } };
        Hashtable methods = new Hashtable();
        // The rules ask for 2 single-choice and 5 multiple-choice questions, but the type holds
        // only 2 and 1.
        string[][] rows = { new[] { "1", "2" }, new[] { "2", "5" } };
        for (int i = 0; i < 2; i++)
        {
            methods["QuestionKind" + i] = rows[i][0];
            methods["QuestionCount" + i] = rows[i][1];
            methods["QuestionTypeID" + i] = type.ToString();
            methods["KnowledgePoints" + i] = methods["DifficultyLevel" + i] = "";
        }
        TestPaper paper = new TestPaper();
        // Read as drawn#asked: 2 + 1 = 3 drawn of 2 + 5 = 7 asked.
        Assert.Equal("3#7", paper.Add(ht, kinds, methods));
        long id = (long)paper.Query(null).Rows[0]["ID"];
        DataTable content = Content(id);
        Assert.Equal(3, content.Rows.Cast<DataRow>().Select(r => r["QuestionID"]).Distinct().Count());
        // Each question takes its kind's score, so the total is 3 + 3 + 4 = 10.
        Assert.Equal(new object[] { 3.0, 3.0, 4.0 }, content.Rows.Cast<DataRow>().Select(r => r["QuestionScore"]));
        Assert.Equal(10.0, paper.Query(" And A.ID=" + id).Rows[0]["TotalPaperScore"]);
        Assert.Equal(3L, Run("Select Count(*) From System_TimeMessage Where WorkID=@ID And Remark='新增试卷'", id));
    }

    [Fact]
    public void PaperSettingsAreQueriedAndEdited()
    {
        long type = NewType("设置");
        AddQuestion(type, 1, "", "甲", "1");
        long id = NewPaper(type, 1, 1);
        TestPaper paper = new TestPaper();
        Assert.True(paper.IsTestee(id.ToString()));
        Assert.False(paper.IsTestee("abc"));
        // Four kinds in all; on this paper only the first has a score.
        Assert.Equal(4, paper.QueryQuestionKind().Rows.Count);
        Assert.Equal(new object[] { 5.0, System.DBNull.Value }, paper.QueryQuestionKind(id).Rows.Cast<DataRow>().Take(2).Select(r => r["Score"]));
        Assert.Equal(1, paper.QuestionMethodAdd(new Hashtable { { "TestPaperID", id.ToString() }, { "QuestionTypeID", "" },
            { "KnowledgePoints", "" }, { "DifficultyLevel", "" }, { "QuestionKind", "4" }, { "QuestionCount", "1" } }).Code);
        DataTable methods = paper.QueryQuestionMethod(id);
        // A rule with an empty QuestionTypeID is listed under the name 所有.
        Assert.Equal(new[] { "设置", "所有" }, methods.Rows.Cast<DataRow>().Select(r => (string)r["QuestionTypeName"]));
        Assert.Equal("问答题", methods.Rows[1]["QuestionKindName"]);
        // The non-numeric entry in the ID list does not stop the deletion.
        Assert.Equal(1, paper.QuestionMethodDel(methods.Rows[1]["ID"] + ",x").Code);
        Assert.Single(paper.QueryQuestionMethod(id).Rows);
        Assert.Equal(1, paper.Edit(new Hashtable { { "TestPaperName", "改名" } }, id).Code);
        Assert.Equal("改名", paper.Query(" And A.ID=" + id).Rows[0]["TestPaperName"]);
        // No examinee is arranged, so UID is null.
        Assert.Equal(System.DBNull.Value, paper.MyQuery(" And A.ID=" + id).Rows[0]["UID"]);

        long other = AddQuestion(type, 2, "", "甲", "1");
        Hashtable kinds = new Hashtable { { "QuestionKind0", "2" }, { "Score0", "6" }, { "OrderID0", "1" } };
        Hashtable method = new Hashtable { { "QuestionKind0", "2" }, { "QuestionTypeID0", type.ToString() },
            { "KnowledgePoints0", "" }, { "DifficultyLevel0", "" }, { "QuestionCount0", "1" } };
        // The paper is rebuilt from the new rules: one question asked and one drawn, the kind-2
        // one, scored 6.
        Assert.Equal("1#1", paper.Edit(new Hashtable { { "TestPaperName", "重组" } }, kinds, method, id));
        Assert.Equal(other, Content(id).Rows.Cast<DataRow>().Single()["QuestionID"]);
        Assert.Equal(6.0, paper.QueryPaperContent(" And A.TestPaperID=" + id).Rows[0]["QuestionScore"]);
    }

    [Fact]
    public void PaperTakenByAnExamineeIsNotRebuilt()
    {
        long[] exam = BeginExam();
        LogIn(Teacher);
        object[] before = Content(exam[0]).Rows.Cast<DataRow>().Select(r => r["QuestionID"]).ToArray();
        Hashtable none = new Hashtable { { "QuestionKind0", "1" }, { "Score0", "1" }, { "OrderID0", "1" } };
        // Once an examinee has begun, Edit draws nothing ("0#0") and the old content and kind
        // scores stay.
        Assert.Equal("0#0", new TestPaper().Edit(new Hashtable(), none, new Hashtable(), exam[0]));
        Assert.Equal(before, Content(exam[0]).Rows.Cast<DataRow>().Select(r => r["QuestionID"]));
        Assert.Equal(3, new TestPaper().QueryQuestionKind(exam[0]).Rows.Cast<DataRow>().Count(r => r["Score"] != System.DBNull.Value));
    }

    [Fact]
    public void PracticeJsonShowsTheRightAnswers()
    {
        long id = ExamPaper();
        TestPaper paper = new TestPaper();
        // config.Set must come before GetPaperContent.
        paper.config.Set(id);
        string json = paper.GetPaperContent(id, 1);
        Assert.Matches("^\\{TestPaper:\\[\\{KindName:\"单选题\",KindID:\"1\",Remark:\"\",Question:\\[\\{ID:\\d+,Index:1,.*"
            + "\\{KindName:\"多选题\".*Index:2,.*\\{KindName:\"问答题\".*Index:3,.*\\]\\}\\]\\}$", json);
        Assert.Contains("Score:\"5\",Answer:\"B\",TesterAnswer:\"\",Item:[{ID:", json);
        Assert.Contains("Answer:\"A、C\"", json);
        // Quotes inside an answer are escaped as \" in the JSON.
        Assert.Contains("Score:\"10\",Answer:\"\\\"要点\\\"\",TesterAnswer:\"\",Item:null}", json);
    }

    [Fact]
    public void ExamJsonHidesTheRightAnswersAndReviewShowsBoth()
    {
        long[] exam = BeginExam();
        Assert.Equal(1, new UserTestPaperAnser().Anser((long)Content(exam[0]).Rows[0]["ID"], exam[1], "A").Code);
        Assert.Equal(1, new UserTestPaperAnser().Anser((long)Content(exam[0]).Rows[2]["ID"], exam[1], "说\"是\"").Code);
        // In exam mode (ExamFlag 1), Answer holds the examinee's answer, so the right answers B
        // and A、C never appear.
        TestPaper paper = new TestPaper { ExamFlag = 1 };
        paper.config.UserTestPaperID = exam[1];
        paper.config.Set(exam[0]);
        string json = paper.GetPaperContent(exam[0], 1);
        Assert.Matches("TesterID:\"\\d+\",Answer:\"A\",TesterAnswer:\"A\",Item:", json);
        Assert.DoesNotContain("\"B\"", json);
        Assert.DoesNotContain("A、C", json);
        Assert.Contains("TesterAnswer:\"说\\\"是\\\"\",Item:null", json);
        paper.ExamFlag = 2;
        json = paper.GetPaperContent(exam[0], 1);
        // Review mode (ExamFlag 2) shows the right answer beside the examinee's, with its score
        // and correctness. An unanswered question has empty examinee fields.
        Assert.Matches("Answer:\"B\",TesterID:\"\\d+\",TesterAnswer:\"A\",TesterScore:\"0\",IsCorrect:\"0\",IsCheck:\"1\",", json);
        Assert.Contains("Answer:\"A、C\",TesterID:\"\",TesterAnswer:\"\",TesterScore:\"\"", json);
    }

    [Fact]
    public void RandomOrderKeepsEveryQuestionOnceAndItsAnswerLetters()
    {
        long type = NewType("随机");
        for (int i = 0; i < 4; i++)
            AddQuestion(type, i < 3 ? 1 : 3, "", "甲", i == 0 || i == 3 ? "1" : "0", "乙", i == 1 ? "1" : "0", "丙", i == 2 ? "1" : "0");
        long id = NewPaper(type, 3, 1, 3);
        TestPaper paper = new TestPaper();
        Assert.Equal(1, paper.Edit(new Hashtable { { "QuestionRandom", "1" }, { "QuestionItemRandom", "1" } }, id).Code);
        paper.config.Set(id);
        string json = paper.GetPaperContent(id, 1);
        // Captures the content row ID, the question ID, the answer letter and the question's
        // option block.
        MatchCollection questions = Regex.Matches(json, "\\{ID:(\\d+),Index:\\d+,QuestionID:(\\d+),QuestionKind:\"1\".*?Answer:\"([A-C])\".*?Item:\\[(.*?)\\]");
        Assert.Equal(Content(id).Rows.Cast<DataRow>().Where(r => (int)r["QuestionKind"] == 1).Select(r => r["ID"].ToString()).OrderBy(s => s),
            questions.Cast<Match>().Select(m => m.Groups[1].Value).OrderBy(s => s));
        foreach (Match m in questions)
        {
            string[] items = Regex.Matches(m.Groups[4].Value, "ID:(\\d+)").Cast<Match>().Select(i => i.Groups[1].Value).ToArray();
            // The letter indexes the options in the shuffled order shown. It must land on an
            // option marked right that belongs to the same question, so letters follow the
            // shuffle.
            DataRow chosen = new Question().QueryItem(" And A.ID=" + items["ABC".IndexOf(m.Groups[3].Value)]).Rows[0];
            Assert.Equal(1, chosen["IsAnswer"]);
            Assert.Equal(m.Groups[2].Value, chosen["QuestionID"].ToString());
        }
        // A kind-3 answer is the option's text, not a letter.
        Assert.Matches("QuestionKind:\"3\".*Answer:\"(甲|乙|丙)\"", json);
    }

    [Fact]
    public void QuestionIsSwappedForAnotherOfItsKind()
    {
        long type = NewType("换题");
        AddQuestion(type, 1, "", "甲", "1");
        AddQuestion(type, 1, "", "乙", "1");
        long id = NewPaper(type, 1, 1);
        long row = (long)Content(id).Rows[0]["ID"], drawn = (long)Content(id).Rows[0]["QuestionID"];
        TestPaper paper = new TestPaper();
        // 0 picks another question of the same kind; an explicit question ID puts the first one
        // back.
        Assert.Equal(1, paper.QuestionAutoChange(row, 0).Code);
        DataRow swapped = Content(id).Rows[0];
        Assert.NotEqual(drawn, swapped["QuestionID"]);
        Assert.Equal(1, swapped["QuestionKind"]);
        Assert.Equal(1, paper.QuestionAutoChange(row, drawn).Code);
        Assert.Equal(drawn, Content(id).Rows[0]["QuestionID"]);
    }

    [Fact]
    public void SwapIsRefusedWithoutAQuestionOfTheSameKind()
    {
        long type = NewType("无题可换");
        long essay = AddQuestion(type, 4, "答");
        AddQuestion(type, 3, "", "空", "1");
        long id = NewPaper(0, 1000, 3);   // every fill-in question there is
        long row = (long)Content(id).Rows[0]["ID"];
        object drawn = Content(id).Rows[0]["QuestionID"];
        ReturnCode rc = new TestPaper().QuestionAutoChange(row, 0);
        // Every kind-3 question is already on the paper, so none is left to swap in.
        Assert.Equal(-90, rc.Code);
        Assert.Equal("题库中没有可更换的试题", rc.Summary);
        rc = new TestPaper().QuestionAutoChange(row, essay);
        // The essay is kind 4 and cannot replace a kind-3 question; the drawn question stays.
        Assert.Equal(-91, rc.Code);
        Assert.Equal("新试题必须和原试题题型一致", rc.Summary);
        Assert.Equal(drawn, Content(id).Rows[0]["QuestionID"]);
    }
}
