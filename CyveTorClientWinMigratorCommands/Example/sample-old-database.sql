-- A small old client database: SQLite tables whose columns carry SQL Server Compact types.
-- Make it with: python3 -c "import sqlite3; sqlite3.connect('old.sdf').executescript(open('sample-old-database.sql').read())"
CREATE TABLE MT_KEY_VALUE (Id NVARCHAR(36), Value NTEXT);
INSERT INTO MT_KEY_VALUE VALUES
 ('A5018973-7DE6-42BB-B685-9A9470A80509', '{"DatabaseId":"db-1","InstanceName":"Office","IsDefaultInstanceName":false}'),
 ('49A5EB19-C892-4F8D-A53F-4A148814E5F8', '{"PinnedTags":[{"Groups":["Project A","Design"],"IsBillable":true,"Notes":"","PinIndex":0},{"Groups":["Admin"],"IsBillable":false,"Notes":"weekly","PinIndex":1}]}'),
 ('4D1765B4-5340-403F-9360-F585B7743E2F', '{"Name":"Stopwatch"}'),
 ('FED0BAB4-2D44-4729-8C00-4C0B7121F4BD', '{"Groups":["Project A"],"IsBillable":true,"Notes":"spec"}'),
 ('30728b20-1b46-4a18-864f-36192d5b8d1b', '{"DurationList":[{"Key":"short","Value":"00:05:00"},{"Key":"long","Value":"00:25:00"}]}'),
 ('7AE052F2-88BD-4492-B73E-3076D0943864', '{"WorkTag":{"Groups":["Project A"],"IsBillable":false,"Notes":"focus"},"BreakTag":{"Groups":["Break"],"IsBillable":false,"Notes":null}}'),
 ('6D707844-87FB-417F-BF91-DD1595235962', '{"Searches":[{"SearchText":"invoice","TimelineKey":"tl-1"},{"SearchText":"review","TimelineKey":"tl-2"}]}'),
 ('F0775A32-B3F7-41C8-8518-A3F09927DF45', '{"CompanyFile":"books.qbw","ExportNotes":true}');

CREATE TABLE MT_TIMELINE (ID INT, Guid VARBINARY(16), DisplayName NVARCHAR(100), IsClone BIT, IsClientData BIT, IsVisible BIT, StartTime BIGINT, EndTime BIGINT);
INSERT INTO MT_TIMELINE VALUES
 (1, X'4142434445464748494A4B4C4D4E4F50', 'Computer usage', 0, 1, 1, 0, 1000),
 (2, X'30313233343536373839303132333435', 'Tags', 1, 0, 1, 0, 1000);

CREATE TABLE MT_FOLDER (ID INT, FolderKey NVARCHAR(100), GroupID INT, DisplayName NVARCHAR(100), IsDefault BIT, Color INT, ParentID INT, GUID VARBINARY(16), IsProtected BIT);
INSERT INTO MT_FOLDER VALUES
 (10, 'folder-work', 100, 'Work', 0, 255, NULL, X'00000000000000000000000000000010', 0),
 (11, 'folder-home', 101, 'Home', 1, 65280, 10, X'00000000000000000000000000000011', 1);
CREATE TABLE MT_TIMELINE_FOLDER (TimelineID INT, FolderID INT, NER_ID INT);
INSERT INTO MT_TIMELINE_FOLDER VALUES (1, 10, 7), (1, 11, NULL), (2, 11, NULL);
CREATE TABLE MT_FOLDER_NER_ENTITY (FOLDER_ID INT, NER_ID INT, EntityKey NVARCHAR(100), RuleKey NVARCHAR(100));
INSERT INTO MT_FOLDER_NER_ENTITY VALUES (10, 7, 'entity-1', 'rule-1');

CREATE TABLE MT_GROUP (ID INT, GraphKey NVARCHAR(100), DisplayName NVARCHAR(100), Color NVARCHAR(20), IsProtected BIT, GUID VARBINARY(16));
INSERT INTO MT_GROUP VALUES
 (100, 'project-a', 'Project A', '#FF0000', 0, X'000000000000000000000000000000A1'),
 (101, 'admin', 'Admin', '#00FF00', 1, X'000000000000000000000000000000A2');
CREATE TABLE MT_GROUP_CATEGORY_RULE (ID INT, ParentID INT, GraphNodeID INT, RuleType INT, Pattern NVARCHAR(200), ConcatLogic INT, IsExclude BIT, IsCaseSensitive BIT, IsRegex BIT, IsBasic BIT, IsWildcard BIT, NavigateID INT, GraphUID VARBINARY(16));
INSERT INTO MT_GROUP_CATEGORY_RULE VALUES
 (1000, NULL, 100, 1, '*.docx', 0, 0, 0, 0, 1, 1, NULL, X'000000000000000000000000000000B1'),
 (1001, 1000, 100, 2, 'spec', 1, 1, 1, 0, 0, 0, 5, X'000000000000000000000000000000B2'),
 (1002, NULL, 101, 1, 'mail', 0, 0, 0, 1, 0, 0, NULL, X'000000000000000000000000000000B3');
CREATE TABLE MT_GROUP_LIST_GROUP (ID INT, GroupListID INT, GraphNodeID INT, DisplayName NVARCHAR(100), SortOrder INT, Flag INT, IsNew BIT, CalendarEventCategoryID INT, InitialId NVARCHAR(50));
INSERT INTO MT_GROUP_LIST_GROUP VALUES (1, 50, 100, 'Project A', 2, NULL, 0, NULL, 'init-1'), (2, 50, 101, 'Admin', NULL, 3, 1, 9, NULL), (3, 51, 100, 'Other list', 1, NULL, 0, NULL, NULL);

CREATE TABLE MT_ACTIVITY (ID INT, TimelineId INT, StartTime BIGINT, EndTime BIGINT, GroupID INT);
INSERT INTO MT_ACTIVITY VALUES (1, 1, 638000000000000050, 638000000000000060, 100), (2, 1, 638000000000000010, 638000000000000020, NULL), (3, 1, 638000000000000030, 638000000000000040, 101), (4, 2, 638000000000000005, 638000000000000006, 100);

CREATE TABLE MT_GRAPH_STATISTICS (GraphUid VARBINARY(32), CacheParentId VARBINARY(16), DayStartTime BIGINT, Duration BIGINT);
INSERT INTO MT_GRAPH_STATISTICS VALUES
 (X'4142434445464748494A4B4C4D4E4F5030313233343536373839303132333435', X'000000000000000000000000000000A1', 100, 50),
 (X'4142434445464748494A4B4C4D4E4F5030313233343536373839303132333435', X'000000000000000000000000000000A2', 200, 70),
 -- SQLite's LIKE does not read a blob, so the row that GetStatisticsGroups matches by LIKE holds its GraphUid as text.
 ('ABCDEFGHIJKLMNOP0123456789012345', X'000000000000000000000000000000A1', 300, 90);

CREATE TABLE TopStatistics (ST_TopID INT, ST_TopCount INT, ST_TopType NVARCHAR(50), ST_FolderID INT);
INSERT INTO TopStatistics VALUES (1, 10, 'Applications', 10), (2, 5, 'Documents', NULL);
CREATE TABLE GroupStatistics (GS_Id INT, GS_Operator NVARCHAR(10), GS_MatchingRules NTEXT);
INSERT INTO GroupStatistics VALUES (1, 'And', 'rule-a'), (2, 'Or', 'rule-b');
CREATE TABLE GroupStatisticsGroups (GSG_ID INT, GSG_Gs_ID INT, GSG_GroupID INT, GSG_FolderID INT);
INSERT INTO GroupStatisticsGroups VALUES (1, 1, 100, NULL), (2, 2, NULL, 10);
CREATE TABLE Statistics (StatisticsId INT, Name NVARCHAR(100), Color INT, IsVisible BIT, StatisticsType NVARCHAR(50), StatisticsGroupId INT, TimelineId INT);
INSERT INTO Statistics VALUES (1, 'Work time', 255, 1, 'Duration', 1, 1), (2, 'Idle', 0, 0, 'Count', 1, NULL);
CREATE TABLE StatisticsGroups (StatisticsGroupId INT, Name NVARCHAR(100), DisplayOrder INT, StatisticsGroupType INT, GraphType INT, GroupBy INT, UpdatedTimestamp INT, TimelineId INT);
INSERT INTO StatisticsGroups VALUES (1, 'Daily', 0, 1, NULL, 2, 77, 1), (2, 'Weekly', 1, 2, 3, 1, 78, NULL);

CREATE TABLE MT_TIME_SHEET (ID INT, ParentID INT, StartTime BIGINT, EndTime BIGINT, Comment NVARCHAR(200), SmallestGraph NVARCHAR(50), NumberOfRecords INT, IsProtected BIT, NavigateId NVARCHAR(50));
INSERT INTO MT_TIME_SHEET VALUES (1, NULL, 100, 200, 'January', 'Day', 3, 0, 'nav-1'), (2, 1, 100, 150, 'First half', 'Day', 1, 0, NULL), (3, 1, 150, 200, 'Second half', 'Day', 2, 1, NULL);
CREATE TABLE TimeSheets (Data NTEXT);
INSERT INTO TimeSheets VALUES ('{"Id":1,"StartTime":100,"EndTime":200,"Comment":"January","ColumnsViewSave":{"IncludeComments":true,"ColumnTypes":[1,2]},"DateRangeViewSave":{"DateRangeType":2,"From":-1,"To":0},"RoundViewSave":{"EnableRounding":true,"RoundingPrecision":15,"RoundingOption":1},"TimelineSelectViewSave":{"SelectedTimelines":["tl-1"]}}'),
 ('{"Id":2,"StartTime":300,"EndTime":400,"Comment":"February"}');

CREATE TABLE MT_TAG_SHORTCUT (ID INT, Keystrokes NVARCHAR(50), GraphKey NVARCHAR(100));
INSERT INTO MT_TAG_SHORTCUT VALUES (1, 'Ctrl+1', 'project-a'), (2, 'Ctrl+2', 'admin');
CREATE TABLE MT_TAG_SOURCE_INSTANCE_SETTINGS (Value NTEXT);
INSERT INTO MT_TAG_SOURCE_INSTANCE_SETTINGS VALUES ('{"Name":"Calendar","Url":"file:///cal.ics"}'), ('{"Name":"Tasks"}');
CREATE TABLE MT_TAG_SOURCE_INSTANCE_CACHE (Value NTEXT);
INSERT INTO MT_TAG_SOURCE_INSTANCE_CACHE VALUES ('{"TagSourceInstanceId":4,"Tags":["Meeting"]}');

CREATE TABLE MT_CB_SERVER (ID INT, Url NVARCHAR(200), Key NVARCHAR(100), LastConnectDate BIGINT, LastTimelineSyncDate BIGINT, FailCount INT, Status INT, SelectedTimelineGuid UNIQUEIDENTIFIER);
INSERT INTO MT_CB_SERVER VALUES (1, 'http://127.0.0.1:5080', 'key-1', 500, NULL, 0, 1, '3f2504e0-4f89-11d3-9a0c-0305e82c3301'), (2, 'http://localhost:5081', 'key-2', NULL, NULL, 2, 0, NULL);
CREATE TABLE MT_CB_SERVER_VALUE (Value NTEXT);
INSERT INTO MT_CB_SERVER_VALUE VALUES ('{"ServerId":1,"IsPaused":true}'), ('{"ServerId":2,"IsPaused":false}');
CREATE TABLE MT_CB_SHARE (ID INT, Guid UNIQUEIDENTIFIER, ShareKey NVARCHAR(100), PublicKey NVARCHAR(100), DisplayName NVARCHAR(100), Timelines NTEXT, IsEnabled BIT, LastShareDate BIGINT, IsUnsupportedServerVersion BIT);
INSERT INTO MT_CB_SHARE VALUES (1, '9a1b6c2d-0000-4000-8000-000000000001', 'share-1', 'pk-1', 'My share', 'tl-1', 1, 600, 0), (2, '9a1b6c2d-0000-4000-8000-000000000002', 'share-2', NULL, 'Old share', '', 0, NULL, 1);

CREATE TABLE MT_FRESHBOOKS_DAILY_PER_PROJECT (Value NTEXT);
INSERT INTO MT_FRESHBOOKS_DAILY_PER_PROJECT VALUES ('{"ProjectId":12,"Hours":3.5}'), ('{"ProjectId":13,"Hours":1.0}');
CREATE TABLE FreshBooksSlotsDocuments (FreshBooksDailyTimeEntryPerProjectDocument NTEXT, Index1 NVARCHAR(50), Index2 NVARCHAR(50));
INSERT INTO FreshBooksSlotsDocuments VALUES ('{"ProjectId":12,"Index1":"from-json"}', 'client-1', 'task-1'), ('{"ProjectId":13}', 'client-2', 'task-2');

CREATE TABLE PurchaseSequence (name NVARCHAR(50), increment INT);
INSERT INTO PurchaseSequence VALUES ('invoice', 42), ('order', 7);

CREATE TABLE Activities (Id INT, DisplayName NVARCHAR(100), Color INT, Icon16 VARBINARY(100), Icon32 VARBINARY(100), FolderId INT, TextData NTEXT, Key NVARCHAR(100), DeleteWhenNotUsed BIT, SkipColor BIT);
INSERT INTO Activities VALUES (100, 'Project A', 255, X'0102', NULL, 10, NULL, 'project-a', 0, 1), (101, 'Admin', 65280, NULL, NULL, NULL, '<Data/>', 'admin', 1, 0);
CREATE TABLE GeneralSettings (ClientKey NVARCHAR(100), PropertyValue INT, PropertyValue2 NVARCHAR(100), PropertyValue3 INT, PropertyValue4 NVARCHAR(100));
INSERT INTO GeneralSettings VALUES ('folder-work', 10, 'Work', 255, 'folder-work'), ('folder-home', 11, 'Home', 65280, 'folder-home');
