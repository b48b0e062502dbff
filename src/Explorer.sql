-- Schema of the Explorer database (SQLite); a new database file gets it on first open.
CREATE TABLE AppSetting (Category text, Key text, Value text);
CREATE TABLE Script (Category text, Key text, Value text);
CREATE TABLE ACL (Privileger text, PType integer, PObject text, PValue integer);
CREATE TABLE AccountGrouping (LoginID text, RoleName text);
CREATE TABLE Role (Name text);
CREATE TABLE Module (Guid text, Name text, Assembly text, Type text, Method text, Url text, Description text, Attributes integer,
    Version text, Developer text, SortCode integer, Package text, Icon blob, LMTime datetime);
CREATE TABLE NavigateGroup (ID text, Name text, ParentID text, Attributes integer, SortCode integer);
CREATE TABLE ModuleGroup (GroupID text, ObjectID text);
CREATE TABLE DesktopItem (LoginID text, PObject text, Counter integer);
CREATE TABLE InputDict (InputID text, Define text, LMTime datetime);
CREATE TABLE Report (Guid text, Name text, Explain text, RType integer, Attributes integer, Module boolean, Metadata text, LMTime datetime);
CREATE TABLE Log (ID text, LoginID text, Event text, EventTime datetime, HostName text, IpAddress text);
CREATE TABLE Bug (ID text, Subject text, Content blob, Author text, SubmitTime datetime, Environment text, BugState integer);
CREATE TABLE Certificate (Guid text, LoginID text, Name text, CertState integer, PrivateKey text, CertInfo text, StartTime datetime, EndTime datetime);
CREATE TABLE Job (JobID text);
CREATE TABLE JobSchedule (JobID text);
CREATE TABLE JobLog (JobID text);
CREATE TABLE Organization (Guid text, Name text, ParentID text);
CREATE TABLE Account (LoginID text, Name text, Password blob, Attributes integer, LoginCount integer, Description text, OriginalID text,
    Certificate text, OrganID text, OrganName text, Leader text, Sex text, Birthday datetime, Address text, Phone text, Mail text,
    Avatar blob, LineState integer);
CREATE TABLE Friend (LoginID text, FriendID text, GroupID text, LmTime datetime);
CREATE TABLE FriendGroup (LoginID text, GroupID text, Name text, LmTime datetime);
CREATE TABLE Crowd (ID text, Name text, Master text, FcTime datetime);
CREATE TABLE AccountCrowd (ID text, LoginID text, CrowdID text, LmTime datetime);
CREATE TABLE Metadata (MetaID text, SpaceID text, Name text, Caption text, Status integer, LoginID text, Version integer, FCTime datetime, LMtime datetime);
CREATE TABLE MetaVersionTag (ID text, MetaID text, Version integer, Tag text, LoginID text, FCTime datetime, LMtime datetime);
CREATE TABLE MetaSpace (SpaceID text, ParentID text);
CREATE TABLE EnumObject (MetaID text, Name text, Caption text);
CREATE TABLE EnumSubItem (ID text, MetaID text);
