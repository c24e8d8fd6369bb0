-- ExamManager database: the tables ExamManagerLib reads and writes, the seed rows it needs and its
-- stored procedures. Plain T-SQL for SQL Server; load it into an empty database in one batch call.

-- Host program's tables (users, departments, parameters, messages, roles, log)
Create Table System_Department(
    DepartmentID bigint IDENTITY(1,1) Primary Key,
    DepartmentName varchar(200),
    AncestorName varchar(400),
    OrderStr varchar(200)
)
Create Table System_Users(
    UserID bigint IDENTITY(1,1) Primary Key,
    Account varchar(50),
    UserName varchar(100),
    DepartmentID bigint,
    UserStatus int Default 1,
    Post varchar(50),
    Business varchar(50),
    SalaryLevel varchar(50),
    IsDifficulty int Default 1,
    OrderID int Default 0,
    WorkDate datetime
)
Create Table System_ParamValue(
    ParamTypeID bigint,
    ParamValueID bigint,
    ParamValue varchar(50),
    ParamValueName varchar(200),
    OrderID int
)
Create Table System_TimeMessage(
    ID bigint IDENTITY(1,1) Primary Key,
    ToUserID bigint,
    SendUserID bigint,
    Content varchar(1000),
    Location varchar(1000),
    TypeID bigint,
    WorkID bigint,
    SendDateTime datetime,
    WakeDateTime datetime,
    BusinessDateTime datetime,
    Remark varchar(400),
    IsFinish int Default 0
)
Create Table System_RoleUser(
    RoleID bigint,
    UserID bigint
)
Create Table System_WakeSetup(
    WakeType int,
    Roles bigint
)
Create Table System_OperationLog(
    ID bigint IDENTITY(1,1) Primary Key,
    UserID bigint,
    Content varchar(max),
    OperationTime datetime
)
Create Table Wygl_Charge_CalcError(
    ID bigint IDENTITY(1,1) Primary Key,
    UserID bigint,
    ChargeItemTypeID bigint
)

-- Question bank
Create Table Exam_QuestionType(
    ID bigint IDENTITY(1,1) Primary Key,
    QuestionTypeName varchar(400),
    ParentID bigint,
    Layer int,
    OrderID int,
    AncestorID varchar(400),
    CreateUserID bigint,
    UpdateUserID bigint,
    UpdateTime datetime,
    OrderStr AS (Right('0000000000'+Convert(varchar(20),ID),10))
)
Create Table Exam_Question(
    ID bigint IDENTITY(1,1) Primary Key,
    QuestionTypeID bigint,
    QuestionKind int,
    KnowledgePoints varchar(400),
    DifficultyLevel varchar(50),
    QuestionContent varchar(max),
    Remark varchar(max),
    Score float,
    Answer varchar(max),
    QuestionItemCount int Default 0,
    OrderID int Default 0,
    CreateUserID bigint,
    UpdateUserID bigint,
    UpdateTime datetime
)
Create Table Exam_QuestionItem(
    ID bigint IDENTITY(1,1) Primary Key,
    QuestionID bigint,
    QuestionContent varchar(max),
    IsAnswer int Default 0,
    OrderID int
)

-- Test papers
Create Table Exam_TestPaper(
    ID bigint IDENTITY(1,1) Primary Key,
    TestPaperName varchar(400),
    PaperStatus int Default 1,
    Testee int Default 0,
    CheckUserID bigint,
    QuestionRandom int Default 0,
    QuestionItemRandom int Default 0,
    SecretScore int Default 0,
    QueryAnswer int Default 0,
    TotalQuestion int Default 0,
    TotalPaperScore float Default 0,
    PassScore float,
    PaperType int,
    PaperDisplayType int,
    OrderID int Default 0,
    DepartmentID bigint,
    CreateUserID bigint,
    UpdateUserID bigint,
    UpdateTime datetime
)
Create Table Exam_TestPaperQuestionKind(
    ID bigint IDENTITY(1,1) Primary Key,
    TestPaperID bigint,
    QuestionKind int,
    Score float,
    OrderID int,
    Remark varchar(400)
)
Create Table Exam_TestPaperQuestionMethod(
    ID bigint IDENTITY(1,1) Primary Key,
    TestPaperID bigint,
    QuestionTypeID bigint,
    KnowledgePoints varchar(400),
    DifficultyLevel varchar(50),
    QuestionKind int,
    QuestionCount int
)
Create Table Exam_TestPaperContent(
    ID bigint IDENTITY(1,1) Primary Key,
    TestPaperID bigint,
    PaperCountID bigint,
    QuestionID bigint,
    QuestionScore float
)

-- Examinees and their answers
Create Table Exam_UserTestPaper(
    ID bigint IDENTITY(1,1) Primary Key,
    UserID bigint,
    TestPaperID bigint,
    PaperCountID bigint,
    TestCount int,
    TestStatus int,
    PlanExamBeginDate datetime,
    PlanExamEndDate datetime,
    ExamBeginDate datetime,
    ExamEndDate datetime,
    TotalScore float,
    CheckUserID bigint,
    WakeID bigint
)
Create Table Exam_UserTestPaperAnswer(
    ID bigint IDENTITY(1,1) Primary Key,
    UserTestPaperID bigint,
    TestPaperContentID bigint,
    TesterAnswer varchar(max),
    TesterScore float,
    IsCorrect int Default 0,
    IsCheck int Default 0
)

-- Question kinds
Insert Into System_ParamValue(ParamTypeID,ParamValueID,ParamValue,ParamValueName,OrderID) Values(104035,1,'1','单选题',1)
Insert Into System_ParamValue(ParamTypeID,ParamValueID,ParamValue,ParamValueName,OrderID) Values(104035,2,'2','多选题',2)
Insert Into System_ParamValue(ParamTypeID,ParamValueID,ParamValue,ParamValueName,OrderID) Values(104035,3,'3','填空题',3)
Insert Into System_ParamValue(ParamTypeID,ParamValueID,ParamValue,ParamValueName,OrderID) Values(104035,4,'4','问答题',4)
GO

-- (Re)builds a paper's content: for each of its methods, QuestionCount random questions that match
-- the method (0 or empty = any), no question twice, each worth its kind's score in the paper.
Create Procedure HumanResource_Exam_TestPaperContent
    @UserID bigint,
    @TestPaperID bigint
As
Begin
    Declare @MethodID bigint,@QuestionTypeID bigint,@KnowledgePoints varchar(400),@DifficultyLevel varchar(50),
        @QuestionKind int,@QuestionCount int,@Drawn int,@QuestionID bigint
    Delete Exam_TestPaperContent Where TestPaperID=@TestPaperID
    Select @MethodID=0
    While Exists(Select * From Exam_TestPaperQuestionMethod Where TestPaperID=@TestPaperID And ID>@MethodID)
    Begin
        Select @MethodID=Min(ID) From Exam_TestPaperQuestionMethod Where TestPaperID=@TestPaperID And ID>@MethodID
        Select @QuestionTypeID=IsNull(QuestionTypeID,0),@KnowledgePoints=IsNull(KnowledgePoints,''),
            @DifficultyLevel=IsNull(DifficultyLevel,''),@QuestionKind=IsNull(QuestionKind,0),@QuestionCount=IsNull(QuestionCount,0)
        From Exam_TestPaperQuestionMethod Where ID=@MethodID
        Select @Drawn=0
        While @Drawn<@QuestionCount
        Begin
            Select @QuestionID=0
            Select @QuestionID=Q.ID From Exam_Question Q
            Where (@QuestionTypeID=0 Or Q.QuestionTypeID=@QuestionTypeID)
                And (@KnowledgePoints='' Or Q.KnowledgePoints=@KnowledgePoints)
                And (@DifficultyLevel='' Or @DifficultyLevel='0' Or Q.DifficultyLevel=@DifficultyLevel)
                And (@QuestionKind=0 Or Q.QuestionKind=@QuestionKind)
                And Q.ID Not In(Select QuestionID From Exam_TestPaperContent Where TestPaperID=@TestPaperID)
            Order By NewID()
            If @QuestionID=0
                Select @Drawn=@QuestionCount
            Else
            Begin
                Insert Into Exam_TestPaperContent(TestPaperID,PaperCountID,QuestionID,QuestionScore)
                Select @TestPaperID,1,Q.ID,K.Score From Exam_Question Q
                Left Join Exam_TestPaperQuestionKind K On K.TestPaperID=@TestPaperID And K.QuestionKind=Q.QuestionKind
                Where Q.ID=@QuestionID
                Select @Drawn=@Drawn+1
            End
        End
    End
    Update Exam_TestPaper Set TotalPaperScore=(Select IsNull(Sum(QuestionScore),0) From Exam_TestPaperContent
        Where TestPaperID=@TestPaperID And PaperCountID=1) Where ID=@TestPaperID
    Return 1
End
GO

-- Puts another question of the same kind into content row @ID: @NewQuestionID, or a random one
-- not yet in the paper.
Create Procedure HumanResource_Exam_TestPaperContentAutoChange
    @UserID bigint,
    @ID bigint,
    @NewQuestionID bigint = 0
As
Begin
    Declare @TestPaperID bigint,@QuestionKind int,@QuestionID bigint
    Select @TestPaperID=C.TestPaperID,@QuestionKind=Q.QuestionKind
    From Exam_TestPaperContent C Left Join Exam_Question Q On C.QuestionID=Q.ID Where C.ID=@ID
    If @TestPaperID Is Null
        Return -92
    If @NewQuestionID>0
    Begin
        If Not Exists(Select * From Exam_Question Where ID=@NewQuestionID And QuestionKind=@QuestionKind)
            Return -91
        Select @QuestionID=@NewQuestionID
    End
    Else
    Begin
        Select @QuestionID=ID From Exam_Question Where QuestionKind=@QuestionKind
            And ID Not In(Select QuestionID From Exam_TestPaperContent Where TestPaperID=@TestPaperID)
        Order By NewID()
        If @QuestionID Is Null
            Return -90
    End
    Update Exam_TestPaperContent Set QuestionID=@QuestionID Where ID=@ID
    Return 1
End
GO

-- Saves the examinee's answer to one question of a paper in exam; kinds 1-3 are marked at once
-- (chosen letters, A = first option, or the fill-in text), kind 4 waits for the checker.
Create Procedure HumanResource_Exam_TestPaper_Answer
    @UserID bigint,
    @TestPaperContentID bigint,
    @UserTestPaperID bigint,
    @Answer varchar(8000)
As
Begin
    Declare @QuestionID bigint,@QuestionKind int,@QuestionScore float,@OrderID int,@Right varchar(8000),
        @Given varchar(8000),@Score float,@IsCorrect int,@IsCheck int,@AnswerID bigint
    Select @QuestionID=Q.ID,@QuestionKind=Q.QuestionKind,@QuestionScore=IsNull(C.QuestionScore,0)
    From Exam_UserTestPaper U
    Join Exam_TestPaperContent C On C.TestPaperID=U.TestPaperID And C.PaperCountID=U.PaperCountID
    Join Exam_Question Q On Q.ID=C.QuestionID
    Where U.ID=@UserTestPaperID And U.UserID=@UserID And U.TestStatus=3 And C.ID=@TestPaperContentID
    If @QuestionID Is Null
        Return -92
    Select @Right='',@OrderID=-1,@Score=0,@IsCorrect=0,@IsCheck=0
    While @QuestionKind In(1,2,3) And Exists(Select * From Exam_QuestionItem Where QuestionID=@QuestionID And IsAnswer=1 And OrderID>@OrderID)
    Begin
        Select @OrderID=Min(OrderID) From Exam_QuestionItem Where QuestionID=@QuestionID And IsAnswer=1 And OrderID>@OrderID
        Select @Right=@Right+(Case When @QuestionKind=3 Then QuestionContent Else Substring('ABCDEFGHIJKLMNOPQRSTUVWXYZ',
            Convert(int,(Select Count(*) From Exam_QuestionItem B Where B.QuestionID=@QuestionID And B.OrderID<@OrderID))+1,1) End)
        From Exam_QuestionItem Where QuestionID=@QuestionID And OrderID=@OrderID
    End
    If @QuestionKind In(1,2,3)
    Begin
        Select @Given=(Case When @QuestionKind=3 Then @Answer Else Replace(Replace(Replace(Upper(@Answer),'、',''),',',''),' ','') End)
        Select @IsCheck=1,@IsCorrect=(Case When @Given=@Right Then 1 Else 0 End)
        Select @Score=(Case When @IsCorrect=1 Then @QuestionScore Else 0 End)
    End
    Select @AnswerID=ID From Exam_UserTestPaperAnswer Where UserTestPaperID=@UserTestPaperID And TestPaperContentID=@TestPaperContentID
    If @AnswerID Is Null
        Insert Into Exam_UserTestPaperAnswer(UserTestPaperID,TestPaperContentID,TesterAnswer,TesterScore,IsCorrect,IsCheck)
        Values(@UserTestPaperID,@TestPaperContentID,@Answer,@Score,@IsCorrect,@IsCheck)
    Else
        Update Exam_UserTestPaperAnswer Set TesterAnswer=@Answer,TesterScore=@Score,IsCorrect=@IsCorrect,IsCheck=@IsCheck
        Where ID=@AnswerID
    Return 1
End
GO

-- Ends the examinee's own exam: status 4, end time, total of the scores so far; its message is done.
Create Procedure HumanResource_Exam_TestPaper_Finish
    @UserID bigint,
    @UserTestPaperID bigint,
    @ExamEndDate datetime
As
Begin
    If Not Exists(Select * From Exam_UserTestPaper Where ID=@UserTestPaperID And UserID=@UserID And TestStatus=3)
        Return -92
    Update Exam_UserTestPaper Set TestStatus=4,ExamEndDate=@ExamEndDate,
        TotalScore=(Select IsNull(Sum(TesterScore),0) From Exam_UserTestPaperAnswer Where UserTestPaperID=@UserTestPaperID)
    Where ID=@UserTestPaperID
    Update System_TimeMessage Set IsFinish=1 Where ID In(Select WakeID From Exam_UserTestPaper Where ID=@UserTestPaperID)
    Return 1
End
GO

-- Marks one answer of a finished paper; an unanswered question gets its answer row.
Create Procedure HumanResource_Exam_TestPaper_Check
    @UserID bigint,
    @TestPaperContentID bigint,
    @UserTestPaperID bigint,
    @TesterScore float
As
Begin
    If Not Exists(Select * From Exam_UserTestPaper U
        Join Exam_TestPaperContent C On C.TestPaperID=U.TestPaperID And C.PaperCountID=U.PaperCountID
        Where U.ID=@UserTestPaperID And U.TestStatus=4 And C.ID=@TestPaperContentID)
        Return -92
    If Not Exists(Select * From Exam_UserTestPaperAnswer Where UserTestPaperID=@UserTestPaperID And TestPaperContentID=@TestPaperContentID)
        Insert Into Exam_UserTestPaperAnswer(UserTestPaperID,TestPaperContentID,TesterAnswer,TesterScore,IsCorrect,IsCheck)
        Values(@UserTestPaperID,@TestPaperContentID,'',0,0,0)
    Update Exam_UserTestPaperAnswer Set TesterScore=@TesterScore,IsCheck=1,
        IsCorrect=(Select Case When @TesterScore>=IsNull(QuestionScore,0) Then 1 Else 0 End From Exam_TestPaperContent Where ID=@TestPaperContentID)
    Where UserTestPaperID=@UserTestPaperID And TestPaperContentID=@TestPaperContentID
    Return 1
End
GO

-- Ends the marking of a finished paper: final total, status 5, the checker.
Create Procedure HumanResource_Exam_TestPaper_CheckFinish
    @UserID bigint,
    @UserTestPaperID bigint
As
Begin
    If Not Exists(Select * From Exam_UserTestPaper Where ID=@UserTestPaperID And TestStatus=4)
        Return -92
    Update Exam_UserTestPaper Set TestStatus=5,CheckUserID=@UserID,
        TotalScore=(Select IsNull(Sum(TesterScore),0) From Exam_UserTestPaperAnswer Where UserTestPaperID=@UserTestPaperID)
    Where ID=@UserTestPaperID
    Return 1
End
GO

-- Adds one question as Question.Add does: @Items holds the options separated by "|"; the letters
-- in @Answer mark the right ones (kinds 1, 2), every option is an answer (kind 3), kind 4 keeps @Answer.
Create Procedure HumanResource_Exam_Question_Import
    @UserID bigint,
    @QuestionTypeID bigint,
    @QuestionKind int,
    @KnowledgePoints varchar(400) = '',
    @DifficultyLevel varchar(50) = '',
    @QuestionContent varchar(8000),
    @Score float = 0,
    @Answer varchar(8000) = '',
    @Items varchar(8000) = ''
As
Begin
    Declare @QuestionID bigint,@Rest varchar(8000),@Item varchar(8000),@Pos int,@OrderID int
    Insert Into Exam_Question(QuestionTypeID,QuestionKind,KnowledgePoints,DifficultyLevel,QuestionContent,Score,Answer,QuestionItemCount,CreateUserID)
    Values(@QuestionTypeID,@QuestionKind,@KnowledgePoints,@DifficultyLevel,@QuestionContent,@Score,(Case When @QuestionKind=4 Then @Answer End),0,@UserID)
    Select @QuestionID=SCOPE_IDENTITY(),@Rest=IsNull(@Items,''),@OrderID=0
    While @QuestionKind<>4 And @Rest<>''
    Begin
        Select @Pos=CharIndex('|',@Rest)
        If @Pos=0
            Select @Item=@Rest,@Rest=''
        Else
            Select @Item=Left(@Rest,@Pos-1),@Rest=Substring(@Rest,@Pos+1,8000)
        Insert Into Exam_QuestionItem(QuestionID,QuestionContent,IsAnswer,OrderID)
        Values(@QuestionID,@Item,(Case When @QuestionKind=3 Or CharIndex(Substring('ABCDEFGHIJKLMNOPQRSTUVWXYZ',@OrderID+1,1),Upper(@Answer))>0 Then 1 Else 0 End),@OrderID)
        Select @OrderID=@OrderID+1
    End
    Update Exam_Question Set QuestionItemCount=@OrderID Where ID=@QuestionID
    Return 1
End
GO
