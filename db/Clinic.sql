-- The clinic's database for SQL Server: the tables, functions and procedures that DAL.dll uses.
-- Run it once in an empty database (the one ConString names). Batches are split by GO lines.
-- Stock, loss amounts and recipe quantities are whole units; dSubsection is the units in a pack.

CREATE TABLE tb_Patient (
    pID int IDENTITY(1,1) PRIMARY KEY,
    pName nvarchar(50) NOT NULL,
    pSimple nvarchar(50),
    pAddress nvarchar(200),
    pTelephone nvarchar(50),
    pAllergy nvarchar(200),
    pSex int NOT NULL DEFAULT 0,            -- 1 女, 0 男
    pBirth datetime,
    Lastupdatetime datetime NOT NULL DEFAULT getdate()
)
GO

CREATE TABLE tb_Diagnosis (
    dID int IDENTITY(1,1) PRIMARY KEY,
    dDiagnosis nvarchar(100) NOT NULL,
    dSimpleCode nvarchar(100),
    dUseFrequency int NOT NULL DEFAULT 0
)
GO

CREATE TABLE tb_Drug (
    dCode int PRIMARY KEY,                  -- int like tb_Treat.tID: both share one column in WesternDAL's search
    dName nvarchar(100) NOT NULL,
    dSpec nvarchar(50),
    dUnit nvarchar(20),
    dSubsection int NOT NULL DEFAULT 1,     -- units in a pack
    dType nvarchar(50),
    dMaterial nvarchar(50),
    dFactory nvarchar(100),
    dSimpleCode nvarchar(100),
    dCategory nvarchar(10) NOT NULL,        -- 西药 / 中药
    State int NOT NULL DEFAULT 0            -- 0 in use
)
GO

CREATE TABLE tb_Inventory (
    iID int IDENTITY(1,1) PRIMARY KEY,
    iCode int NOT NULL,                     -- tb_Drug.dCode
    iBatch nvarchar(50) NOT NULL,
    iValid datetime,
    iAmount int NOT NULL DEFAULT 0,         -- stock
    iUsable int NOT NULL DEFAULT 0,         -- stock not yet taken by a recipe
    iPrice decimal(18,2) NOT NULL DEFAULT 0
)
GO

CREATE TABLE tb_Treat (
    tID int IDENTITY(1,1) PRIMARY KEY,
    tName nvarchar(100) NOT NULL,
    tUnit nvarchar(20),
    tSimple nvarchar(50),
    tPrice decimal(18,2) NOT NULL DEFAULT 0,
    tLevel int NOT NULL DEFAULT 2
)
GO

CREATE TABLE tb_Loss (
    lID int IDENTITY(1,1) PRIMARY KEY,
    lNum varchar(20) NOT NULL UNIQUE,
    lWarehouse nvarchar(50),
    lDate datetime NOT NULL DEFAULT getdate(),
    lReason nvarchar(200),
    lMan nvarchar(50),
    lConfirm int NOT NULL DEFAULT 0,        -- 1 confirmed
    lConfirmMan nvarchar(50),
    lConfirmDate datetime
)
GO

CREATE TABLE tb_LossList (
    llID int IDENTITY(1,1) PRIMARY KEY,
    lNum varchar(20) NOT NULL FOREIGN KEY REFERENCES tb_Loss(lNum) ON DELETE CASCADE,
    llCode int NOT NULL,
    llBatch nvarchar(50) NOT NULL,
    llValid datetime,
    llPurchasePrice decimal(18,2) NOT NULL DEFAULT 0,   -- a pack's
    llPrice decimal(18,2) NOT NULL DEFAULT 0,
    llAmount int NOT NULL,                              -- units
    llMoney decimal(18,2) NOT NULL DEFAULT 0,
    llRemark nvarchar(200)
)
GO

CREATE TABLE tb_RecipeType (
    rID int IDENTITY(1,1) PRIMARY KEY,
    rName nvarchar(50) NOT NULL,
    rParentID int NOT NULL DEFAULT 0,
    rLevel int NOT NULL DEFAULT 0,
    rOrderID int NOT NULL DEFAULT 0,
    rDescription nvarchar(500)
)
GO

CREATE TABLE tb_RecipeTemplate (
    rID int IDENTITY(1,1) PRIMARY KEY,
    rParentID int NOT NULL FOREIGN KEY REFERENCES tb_RecipeType(rID) ON DELETE CASCADE,
    rName nvarchar(100) NOT NULL,
    rSpec nvarchar(50),
    rUnit nvarchar(20),
    rTotal int NOT NULL DEFAULT 0,
    rReal nvarchar(50),
    rUsage nvarchar(100),
    rIsInjection int NOT NULL DEFAULT 0
)
GO

CREATE TABLE tb_Western (
    wId int IDENTITY(1,1) PRIMARY KEY,
    wNum varchar(20) NOT NULL UNIQUE,       -- recipe number yyyyMMdd0001
    wCode varchar(20),                      -- case number yyyy000001
    wMedicalCode nvarchar(50),
    wName nvarchar(50),
    wAddress nvarchar(200),
    wCategory nvarchar(10),                 -- 西药 / 中药
    wDate datetime NOT NULL DEFAULT getdate(),
    wDoctor nvarchar(50),
    wDiagnosis nvarchar(200),
    wWeight nvarchar(20),
    wAmount int DEFAULT 1,                  -- doses of a Chinese recipe
    wMainUsage nvarchar(200),
    wChargeState nvarchar(10) NOT NULL DEFAULT N'未收费',
    wChargeMan nvarchar(50),
    wChargeDate datetime,
    wDispensingState nvarchar(10) NOT NULL DEFAULT N'未发药',
    wDispensingMan nvarchar(50),
    wDispensingDate datetime,
    wCheckState nvarchar(10) NOT NULL DEFAULT N'未确认',
    wCheckMan nvarchar(50),
    wCheckDate datetime,
    wPrintState nvarchar(10) NOT NULL DEFAULT N'未打印',
    wPrintMan nvarchar(50),
    wPrintDate datetime,
    wCreateMan nvarchar(50),
    wUpdateMan nvarchar(50),
    wUpdateDate datetime
)
GO

CREATE TABLE tb_WesternList (
    wlID int IDENTITY(1,1) PRIMARY KEY,
    wNum varchar(20) NOT NULL FOREIGN KEY REFERENCES tb_Western(wNum) ON DELETE CASCADE,
    wName nvarchar(100) NOT NULL,
    wSpec nvarchar(50),
    wUnit nvarchar(20),
    wTotal int NOT NULL DEFAULT 0,          -- quantity of a Western line
    wReal nvarchar(50),                     -- printed as text; a Chinese line's whole units per dose
    wUsage nvarchar(100),
    wIsInjection int NOT NULL DEFAULT 0,
    wBatch nvarchar(50),
    wValid datetime,
    wPrice decimal(18,2) NOT NULL DEFAULT 0,
    wType nvarchar(10) NOT NULL,            -- 药品 / 检查
    wCode int NOT NULL                      -- tb_Drug.dCode or tb_Treat.tID
)
GO

CREATE TABLE tb_Cost (
    cNum varchar(20) PRIMARY KEY,           -- tb_Western.wNum
    cWesternDrug decimal(18,2) NOT NULL DEFAULT 0,
    cChineseDrug decimal(18,2) NOT NULL DEFAULT 0,
    cWesternCure decimal(18,2) NOT NULL DEFAULT 0,
    cChineseCure decimal(18,2) NOT NULL DEFAULT 0,
    cObserve decimal(18,2) NOT NULL DEFAULT 0,
    cMaterial decimal(18,2) NOT NULL DEFAULT 0,
    cAccumulate decimal(18,2) NOT NULL DEFAULT 0,
    cGeneral decimal(18,2) NOT NULL DEFAULT 0,
    cAccount decimal(18,2) NOT NULL DEFAULT 0,
    cReal decimal(18,2) NOT NULL DEFAULT 0
)
GO

-- Age as AgeHelper.getAge gives it: N-天 up to one month, N-月 up to two years, then N-岁.
CREATE FUNCTION dbo.f_calculateAge(@birth datetime)
RETURNS nvarchar(20)
AS
BEGIN
    DECLARE @today datetime, @unit int, @count int, @temp datetime
    SET @today = convert(datetime, convert(varchar(10), getdate(), 120))
    IF @birth IS NULL OR @birth > @today
        RETURN N''
    IF @today <= dateadd(mm, 1, @birth)
        SET @unit = 1
    ELSE IF @today <= dateadd(yy, 2, @birth)
        SET @unit = 2
    ELSE
        SET @unit = 3
    -- counts the steps from the birth that do not pass today, adding one unit at a time as getAge does
    SET @count = -1
    SET @temp = @birth
    WHILE @temp <= @today
    BEGIN
        SET @count = @count + 1
        IF @unit = 1
            SET @temp = dateadd(dd, 1, @temp)
        ELSE IF @unit = 2
            SET @temp = dateadd(mm, 1, @temp)
        ELSE
            SET @temp = dateadd(yy, 1, @temp)
    END
    IF @unit = 1
        RETURN convert(nvarchar(10), @count) + N'-天'
    IF @unit = 2
        RETURN convert(nvarchar(10), @count) + N'-月'
    RETURN convert(nvarchar(10), @count) + N'-岁'
END
GO

-- First pinyin letter of each Chinese character, upper case; other characters are kept.
CREATE FUNCTION dbo.f_getSpellCode(@str nvarchar(100))
RETURNS nvarchar(100)
AS
BEGIN
    DECLARE @i int, @c nvarchar(1), @py nvarchar(1), @result nvarchar(100)
    SET @result = N''
    SET @i = 1
    WHILE @i <= len(@str)
    BEGIN
        SET @c = substring(@str, @i, 1)
        SET @py = @c
        IF unicode(@c) >= 19968 AND unicode(@c) <= 40869
        BEGIN
            SELECT TOP 1 @py = py FROM (
                SELECT N'A' AS py, N'啊' AS ch UNION ALL SELECT N'B', N'芭' UNION ALL SELECT N'C', N'擦'
                UNION ALL SELECT N'D', N'搭' UNION ALL SELECT N'E', N'蛾' UNION ALL SELECT N'F', N'发'
                UNION ALL SELECT N'G', N'噶' UNION ALL SELECT N'H', N'哈' UNION ALL SELECT N'J', N'击'
                UNION ALL SELECT N'K', N'喀' UNION ALL SELECT N'L', N'垃' UNION ALL SELECT N'M', N'妈'
                UNION ALL SELECT N'N', N'拿' UNION ALL SELECT N'O', N'哦' UNION ALL SELECT N'P', N'啪'
                UNION ALL SELECT N'Q', N'期' UNION ALL SELECT N'R', N'然' UNION ALL SELECT N'S', N'撒'
                UNION ALL SELECT N'T', N'塌' UNION ALL SELECT N'W', N'挖' UNION ALL SELECT N'X', N'昔'
                UNION ALL SELECT N'Y', N'压' UNION ALL SELECT N'Z', N'匝'
            ) t
            WHERE ch <= @c COLLATE Chinese_PRC_CI_AS
            ORDER BY ch COLLATE Chinese_PRC_CI_AS DESC
        END
        SET @result = @result + upper(@py)
        SET @i = @i + 1
    END
    RETURN @result
END
GO

-- A stored amount (units) shown in packs: amount / dSubsection, with no trailing zeros.
CREATE FUNCTION dbo.f_CalculateAmount(@code int, @amount int)
RETURNS nvarchar(40)
AS
BEGIN
    DECLARE @sub int, @value decimal(18,4), @text nvarchar(40)
    SELECT @sub = dSubsection FROM tb_Drug WHERE dCode = @code
    IF isnull(@sub, 0) = 0
        SET @sub = 1
    SET @value = round(convert(decimal(18,4), @amount) / @sub, 4)
    SET @text = convert(nvarchar(40), @value)
    IF charindex(N'.', @text) > 0
    BEGIN
        WHILE substring(@text, len(@text), 1) = N'0'
            SET @text = substring(@text, 1, len(@text) - 1)
        IF substring(@text, len(@text), 1) = N'.'
            SET @text = substring(@text, 1, len(@text) - 1)
    END
    RETURN @text
END
GO

-- The money of a stored amount (units) at a pack's price: amount / dSubsection * price, two decimals.
CREATE FUNCTION dbo.f_CalculateQuantum(@code int, @amount int, @price decimal(18,2))
RETURNS decimal(18,2)
AS
BEGIN
    DECLARE @sub int
    SELECT @sub = dSubsection FROM tb_Drug WHERE dCode = @code
    IF isnull(@sub, 0) = 0
        SET @sub = 1
    RETURN round(convert(decimal(18,4), @amount) * @price / @sub, 2)
END
GO

-- 1 when a line of the recipe is an injection, else 0.
CREATE FUNCTION dbo.f_GetRecipeHaveInjection(@num varchar(20))
RETURNS int
AS
BEGIN
    DECLARE @count int
    SELECT @count = count(*) FROM tb_WesternList WHERE wNum = @num AND wIsInjection = 1
    IF @count > 0
        RETURN 1
    RETURN 0
END
GO

-- Confirms an unconfirmed loss report and takes its lines off the stock of their code and batch.
-- Returns 1, or 0 when there is nothing to confirm.
CREATE PROCEDURE pro_LossConfirm
    @num varchar(20),
    @man nvarchar(50)
AS
BEGIN
    DECLARE @count int
    SELECT @count = count(*) FROM tb_Loss WHERE lNum = @num AND lConfirm = 0
    IF @count = 0
        RETURN 0
    UPDATE tb_Loss SET lConfirm = 1, lConfirmMan = @man, lConfirmDate = getdate() WHERE lNum = @num
    UPDATE tb_Inventory
    SET iAmount = iAmount - (SELECT sum(llAmount) FROM tb_LossList
                             WHERE lNum = @num AND llCode = tb_Inventory.iCode AND llBatch = tb_Inventory.iBatch),
        iUsable = iUsable - (SELECT sum(llAmount) FROM tb_LossList
                             WHERE lNum = @num AND llCode = tb_Inventory.iCode AND llBatch = tb_Inventory.iBatch)
    WHERE EXISTS (SELECT 1 FROM tb_LossList
                  WHERE lNum = @num AND llCode = tb_Inventory.iCode AND llBatch = tb_Inventory.iBatch)
    RETURN 1
END
GO

-- 减少 takes each drug line's quantity off the usable stock of its code and batch, 增加 gives it back.
-- A line's quantity is wTotal in a Western recipe and wReal * wAmount in a Chinese one.
CREATE PROCEDURE pro_InventoryForRecipe
    @type nvarchar(10),
    @num varchar(20)
AS
BEGIN
    DECLARE @sign int, @category nvarchar(10), @doses int
    IF @type = N'增加'
        SET @sign = 1
    ELSE
        SET @sign = -1
    SELECT @category = wCategory, @doses = isnull(wAmount, 1) FROM tb_Western WHERE wNum = @num
    UPDATE tb_Inventory
    SET iUsable = iUsable + @sign * (SELECT sum(CASE WHEN @category = N'中药' THEN convert(int, wReal) * @doses ELSE wTotal END)
                  FROM tb_WesternList WHERE wNum = @num AND wType = N'药品' AND wCode = tb_Inventory.iCode AND wBatch = tb_Inventory.iBatch)
    WHERE EXISTS (SELECT 1 FROM tb_WesternList
                  WHERE wNum = @num AND wType = N'药品' AND wCode = tb_Inventory.iCode AND wBatch = tb_Inventory.iBatch)
    RETURN 1
END
GO

-- The recipe was checked: takes each drug line's quantity off the stock of its code and batch.
CREATE PROCEDURE pro_InventoryForRecipeCheck
    @num varchar(20)
AS
BEGIN
    DECLARE @category nvarchar(10), @doses int
    SELECT @category = wCategory, @doses = isnull(wAmount, 1) FROM tb_Western WHERE wNum = @num
    UPDATE tb_Inventory
    SET iAmount = iAmount - (SELECT sum(CASE WHEN @category = N'中药' THEN convert(int, wReal) * @doses ELSE wTotal END)
                  FROM tb_WesternList WHERE wNum = @num AND wType = N'药品' AND wCode = tb_Inventory.iCode AND wBatch = tb_Inventory.iBatch)
    WHERE EXISTS (SELECT 1 FROM tb_WesternList
                  WHERE wNum = @num AND wType = N'药品' AND wCode = tb_Inventory.iCode AND wBatch = tb_Inventory.iBatch)
    RETURN 1
END
GO

-- Writes the recipe's one cost row: drug and exam lines' price * quantity by the recipe's category,
-- the four fees as given, cAccount their sum and cReal = cAccount.
CREATE PROCEDURE pro_CalculateCost
    @num varchar(20),
    @observe decimal(18,2),
    @material decimal(18,2),
    @accumulate decimal(18,2),
    @general decimal(18,2)
AS
BEGIN
    DECLARE @category nvarchar(10), @doses int, @drug decimal(18,2), @cure decimal(18,2), @account decimal(18,2)
    SELECT @category = wCategory, @doses = isnull(wAmount, 1) FROM tb_Western WHERE wNum = @num
    IF @category = N'中药'
    BEGIN
        SELECT @drug = sum(wPrice * convert(int, wReal) * @doses) FROM tb_WesternList WHERE wNum = @num AND wType = N'药品'
        SELECT @cure = sum(wPrice * convert(int, wReal) * @doses) FROM tb_WesternList WHERE wNum = @num AND wType = N'检查'
    END
    ELSE
    BEGIN
        SELECT @drug = sum(wPrice * wTotal) FROM tb_WesternList WHERE wNum = @num AND wType = N'药品'
        SELECT @cure = sum(wPrice * wTotal) FROM tb_WesternList WHERE wNum = @num AND wType = N'检查'
    END
    SET @drug = isnull(@drug, 0)
    SET @cure = isnull(@cure, 0)
    SET @account = @drug + @cure + isnull(@observe, 0) + isnull(@material, 0) + isnull(@accumulate, 0) + isnull(@general, 0)
    DELETE FROM tb_Cost WHERE cNum = @num
    IF @category = N'中药'
        INSERT INTO tb_Cost (cNum, cWesternDrug, cChineseDrug, cWesternCure, cChineseCure, cObserve, cMaterial, cAccumulate, cGeneral, cAccount, cReal)
        VALUES (@num, 0, @drug, 0, @cure, isnull(@observe, 0), isnull(@material, 0), isnull(@accumulate, 0), isnull(@general, 0), @account, @account)
    ELSE
        INSERT INTO tb_Cost (cNum, cWesternDrug, cChineseDrug, cWesternCure, cChineseCure, cObserve, cMaterial, cAccumulate, cGeneral, cAccount, cReal)
        VALUES (@num, @drug, 0, @cure, 0, isnull(@observe, 0), isnull(@material, 0), isnull(@accumulate, 0), isnull(@general, 0), @account, @account)
    RETURN 1
END
GO
