namespace SelvaFen.Core.Resources {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Build.Tasks.StronglyTypedResourceBuilder", "15.1.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class Texts {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Texts() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SelvaFen.Core.Resources.Texts", typeof(Texts).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        public static string Action_Deleted {
            get {
                return ResourceManager.GetString("Action_Deleted", resourceCulture);
            }
        }
        
        public static string Action_New {
            get {
                return ResourceManager.GetString("Action_New", resourceCulture);
            }
        }
        
        public static string Action_Removed {
            get {
                return ResourceManager.GetString("Action_Removed", resourceCulture);
            }
        }
        
        public static string Action_Updated {
            get {
                return ResourceManager.GetString("Action_Updated", resourceCulture);
            }
        }
        
        public static string ActionDetail_AlsoStarted {
            get {
                return ResourceManager.GetString("ActionDetail_AlsoStarted", resourceCulture);
            }
        }
        
        public static string ActionDetail_AlsoStopped {
            get {
                return ResourceManager.GetString("ActionDetail_AlsoStopped", resourceCulture);
            }
        }
        
        public static string ActionDetail_ClosedForcibly {
            get {
                return ResourceManager.GetString("ActionDetail_ClosedForcibly", resourceCulture);
            }
        }
        
        public static string ActionDetail_DependentNotStarted {
            get {
                return ResourceManager.GetString("ActionDetail_DependentNotStarted", resourceCulture);
            }
        }
        
        public static string ActionDetail_DependentTimedOut {
            get {
                return ResourceManager.GetString("ActionDetail_DependentTimedOut", resourceCulture);
            }
        }
        
        public static string ActionDetail_ExitCode {
            get {
                return ResourceManager.GetString("ActionDetail_ExitCode", resourceCulture);
            }
        }
        
        public static string ActionDetail_NotOpen {
            get {
                return ResourceManager.GetString("ActionDetail_NotOpen", resourceCulture);
            }
        }
        
        public static string ActionDetail_OwnService {
            get {
                return ResourceManager.GetString("ActionDetail_OwnService", resourceCulture);
            }
        }
        
        public static string ActionDetail_ProgramNotFound {
            get {
                return ResourceManager.GetString("ActionDetail_ProgramNotFound", resourceCulture);
            }
        }
        
        public static string ActionDetail_ServiceNotFound {
            get {
                return ResourceManager.GetString("ActionDetail_ServiceNotFound", resourceCulture);
            }
        }
        
        public static string ActionDetail_ServiceTimedOut {
            get {
                return ResourceManager.GetString("ActionDetail_ServiceTimedOut", resourceCulture);
            }
        }
        
        public static string ActionDetail_ServiceWasRunning {
            get {
                return ResourceManager.GetString("ActionDetail_ServiceWasRunning", resourceCulture);
            }
        }
        
        public static string ActionDetail_ServiceWasStopped {
            get {
                return ResourceManager.GetString("ActionDetail_ServiceWasStopped", resourceCulture);
            }
        }
        
        public static string ActionDetail_StillOpen {
            get {
                return ResourceManager.GetString("ActionDetail_StillOpen", resourceCulture);
            }
        }
        
        public static string ActionDetail_TimedOut {
            get {
                return ResourceManager.GetString("ActionDetail_TimedOut", resourceCulture);
            }
        }

        public static string ActionText_CloseProgram {
            get {
                return ResourceManager.GetString("ActionText_CloseProgram", resourceCulture);
            }
        }
        
        public static string ActionText_Hibernate {
            get {
                return ResourceManager.GetString("ActionText_Hibernate", resourceCulture);
            }
        }
        
        public static string ActionText_Restart {
            get {
                return ResourceManager.GetString("ActionText_Restart", resourceCulture);
            }
        }
        
        public static string ActionText_RunProgram {
            get {
                return ResourceManager.GetString("ActionText_RunProgram", resourceCulture);
            }
        }
        
        public static string ActionText_Shutdown {
            get {
                return ResourceManager.GetString("ActionText_Shutdown", resourceCulture);
            }
        }
        
        public static string ActionText_Sleep {
            get {
                return ResourceManager.GetString("ActionText_Sleep", resourceCulture);
            }
        }
        
        public static string ActionText_StartService {
            get {
                return ResourceManager.GetString("ActionText_StartService", resourceCulture);
            }
        }
        
        public static string ActionText_StopService {
            get {
                return ResourceManager.GetString("ActionText_StopService", resourceCulture);
            }
        }
        
        public static string Agent_AllGood {
            get {
                return ResourceManager.GetString("Agent_AllGood", resourceCulture);
            }
        }
        
        public static string Agent_Exit {
            get {
                return ResourceManager.GetString("Agent_Exit", resourceCulture);
            }
        }
        
        public static string Agent_Last {
            get {
                return ResourceManager.GetString("Agent_Last", resourceCulture);
            }
        }
        
        public static string Agent_Next {
            get {
                return ResourceManager.GetString("Agent_Next", resourceCulture);
            }
        }
        
        public static string Agent_NoRuns {
            get {
                return ResourceManager.GetString("Agent_NoRuns", resourceCulture);
            }
        }
        
        public static string Agent_NoService {
            get {
                return ResourceManager.GetString("Agent_NoService", resourceCulture);
            }
        }
        
        public static string Agent_NotifyFailed {
            get {
                return ResourceManager.GetString("Agent_NotifyFailed", resourceCulture);
            }
        }
        
        public static string Agent_NotifyOverdue {
            get {
                return ResourceManager.GetString("Agent_NotifyOverdue", resourceCulture);
            }
        }
        
        public static string Agent_NotifyText {
            get {
                return ResourceManager.GetString("Agent_NotifyText", resourceCulture);
            }
        }
        
        public static string Agent_NotifyWarning {
            get {
                return ResourceManager.GetString("Agent_NotifyWarning", resourceCulture);
            }
        }
        
        public static string Agent_Open {
            get {
                return ResourceManager.GetString("Agent_Open", resourceCulture);
            }
        }
        
        public static string Agent_Overdue {
            get {
                return ResourceManager.GetString("Agent_Overdue", resourceCulture);
            }
        }
        
        public static string Agent_OverdueLine {
            get {
                return ResourceManager.GetString("Agent_OverdueLine", resourceCulture);
            }
        }
        
        public static string Agent_OverdueMore {
            get {
                return ResourceManager.GetString("Agent_OverdueMore", resourceCulture);
            }
        }
        
        public static string Agent_Running {
            get {
                return ResourceManager.GetString("Agent_Running", resourceCulture);
            }
        }
        
        public static string Agent_RunningPercent {
            get {
                return ResourceManager.GetString("Agent_RunningPercent", resourceCulture);
            }
        }
        
        public static string Agent_SomeFailed {
            get {
                return ResourceManager.GetString("Agent_SomeFailed", resourceCulture);
            }
        }
        
        public static string Agent_SomeWarnings {
            get {
                return ResourceManager.GetString("Agent_SomeWarnings", resourceCulture);
            }
        }
        
        public static string Agent_UpdateAvailable {
            get {
                return ResourceManager.GetString("Agent_UpdateAvailable", resourceCulture);
            }
        }
        
        public static string Agent_UpdateImportant {
            get {
                return ResourceManager.GetString("Agent_UpdateImportant", resourceCulture);
            }
        }
        
        public static string Agent_UpdateMenu {
            get {
                return ResourceManager.GetString("Agent_UpdateMenu", resourceCulture);
            }
        }
        
        public static string Agent_UpdateText {
            get {
                return ResourceManager.GetString("Agent_UpdateText", resourceCulture);
            }
        }
        
        public static string Digest_AllSucceeded {
            get {
                return ResourceManager.GetString("Digest_AllSucceeded", resourceCulture);
            }
        }
        
        public static string Digest_Cancelled {
            get {
                return ResourceManager.GetString("Digest_Cancelled", resourceCulture);
            }
        }
        
        public static string Digest_CancelledOne {
            get {
                return ResourceManager.GetString("Digest_CancelledOne", resourceCulture);
            }
        }
        
        public static string Digest_ColCopied {
            get {
                return ResourceManager.GetString("Digest_ColCopied", resourceCulture);
            }
        }
        
        public static string Digest_ColLastSuccess {
            get {
                return ResourceManager.GetString("Digest_ColLastSuccess", resourceCulture);
            }
        }
        
        public static string Digest_ColOutcome {
            get {
                return ResourceManager.GetString("Digest_ColOutcome", resourceCulture);
            }
        }
        
        public static string Digest_ColTask {
            get {
                return ResourceManager.GetString("Digest_ColTask", resourceCulture);
            }
        }
        
        public static string Digest_CopiedTotal {
            get {
                return ResourceManager.GetString("Digest_CopiedTotal", resourceCulture);
            }
        }
        
        public static string Digest_Failed {
            get {
                return ResourceManager.GetString("Digest_Failed", resourceCulture);
            }
        }
        
        public static string Digest_FailedOne {
            get {
                return ResourceManager.GetString("Digest_FailedOne", resourceCulture);
            }
        }
        
        public static string Digest_MoreProblems {
            get {
                return ResourceManager.GetString("Digest_MoreProblems", resourceCulture);
            }
        }
        
        public static string Digest_Never {
            get {
                return ResourceManager.GetString("Digest_Never", resourceCulture);
            }
        }
        
        public static string Digest_NoBackups {
            get {
                return ResourceManager.GetString("Digest_NoBackups", resourceCulture);
            }
        }
        
        public static string Digest_NoBackupsInPeriod {
            get {
                return ResourceManager.GetString("Digest_NoBackupsInPeriod", resourceCulture);
            }
        }
        
        public static string Digest_NoProblems {
            get {
                return ResourceManager.GetString("Digest_NoProblems", resourceCulture);
            }
        }
        
        public static string Digest_NoTasks {
            get {
                return ResourceManager.GetString("Digest_NoTasks", resourceCulture);
            }
        }
        
        public static string Digest_OneSucceeded {
            get {
                return ResourceManager.GetString("Digest_OneSucceeded", resourceCulture);
            }
        }
        
        public static string Digest_OneWithProblems {
            get {
                return ResourceManager.GetString("Digest_OneWithProblems", resourceCulture);
            }
        }
        
        public static string Digest_OptionalDayOne {
            get {
                return ResourceManager.GetString("Digest_OptionalDayOne", resourceCulture);
            }
        }
        
        public static string Digest_OptionalDays {
            get {
                return ResourceManager.GetString("Digest_OptionalDays", resourceCulture);
            }
        }
        
        public static string Digest_OptionalLast {
            get {
                return ResourceManager.GetString("Digest_OptionalLast", resourceCulture);
            }
        }
        
        public static string Digest_OptionalLate {
            get {
                return ResourceManager.GetString("Digest_OptionalLate", resourceCulture);
            }
        }
        
        public static string Digest_OptionalName {
            get {
                return ResourceManager.GetString("Digest_OptionalName", resourceCulture);
            }
        }
        
        public static string Digest_OptionalNever {
            get {
                return ResourceManager.GetString("Digest_OptionalNever", resourceCulture);
            }
        }
        
        public static string Digest_OverdueDays {
            get {
                return ResourceManager.GetString("Digest_OverdueDays", resourceCulture);
            }
        }
        
        public static string Digest_Period {
            get {
                return ResourceManager.GetString("Digest_Period", resourceCulture);
            }
        }
        
        public static string Digest_RotationDayOne {
            get {
                return ResourceManager.GetString("Digest_RotationDayOne", resourceCulture);
            }
        }
        
        public static string Digest_RotationDays {
            get {
                return ResourceManager.GetString("Digest_RotationDays", resourceCulture);
            }
        }
        
        public static string Digest_RotationLate {
            get {
                return ResourceManager.GetString("Digest_RotationLate", resourceCulture);
            }
        }
        
        public static string Digest_RotationName {
            get {
                return ResourceManager.GetString("Digest_RotationName", resourceCulture);
            }
        }
        
        public static string Digest_SectionOptional {
            get {
                return ResourceManager.GetString("Digest_SectionOptional", resourceCulture);
            }
        }
        
        public static string Digest_SectionProblems {
            get {
                return ResourceManager.GetString("Digest_SectionProblems", resourceCulture);
            }
        }
        
        public static string Digest_SectionRotation {
            get {
                return ResourceManager.GetString("Digest_SectionRotation", resourceCulture);
            }
        }
        
        public static string Digest_SectionSpace {
            get {
                return ResourceManager.GetString("Digest_SectionSpace", resourceCulture);
            }
        }
        
        public static string Digest_SectionTasks {
            get {
                return ResourceManager.GetString("Digest_SectionTasks", resourceCulture);
            }
        }
        
        public static string Digest_SeeLog {
            get {
                return ResourceManager.GetString("Digest_SeeLog", resourceCulture);
            }
        }
        
        public static string Digest_Space {
            get {
                return ResourceManager.GetString("Digest_Space", resourceCulture);
            }
        }
        
        public static string Digest_SpaceFilling {
            get {
                return ResourceManager.GetString("Digest_SpaceFilling", resourceCulture);
            }
        }
        
        public static string Digest_SubjectDaily {
            get {
                return ResourceManager.GetString("Digest_SubjectDaily", resourceCulture);
            }
        }
        
        public static string Digest_SubjectOverdue {
            get {
                return ResourceManager.GetString("Digest_SubjectOverdue", resourceCulture);
            }
        }
        
        public static string Digest_SubjectWeekly {
            get {
                return ResourceManager.GetString("Digest_SubjectWeekly", resourceCulture);
            }
        }
        
        public static string Digest_Succeeded {
            get {
                return ResourceManager.GetString("Digest_Succeeded", resourceCulture);
            }
        }
        
        public static string Digest_SucceededOne {
            get {
                return ResourceManager.GetString("Digest_SucceededOne", resourceCulture);
            }
        }
        
        public static string Digest_TestPrefix {
            get {
                return ResourceManager.GetString("Digest_TestPrefix", resourceCulture);
            }
        }
        
        public static string Digest_TitleDaily {
            get {
                return ResourceManager.GetString("Digest_TitleDaily", resourceCulture);
            }
        }
        
        public static string Digest_TitleWeekly {
            get {
                return ResourceManager.GetString("Digest_TitleWeekly", resourceCulture);
            }
        }
        
        public static string Digest_Verification {
            get {
                return ResourceManager.GetString("Digest_Verification", resourceCulture);
            }
        }
        
        public static string Digest_Warnings {
            get {
                return ResourceManager.GetString("Digest_Warnings", resourceCulture);
            }
        }
        
        public static string Digest_WithProblems {
            get {
                return ResourceManager.GetString("Digest_WithProblems", resourceCulture);
            }
        }
        
        public static string Email_SampleTask {
            get {
                return ResourceManager.GetString("Email_SampleTask", resourceCulture);
            }
        }
        
        public static string Email_SeeAttachment {
            get {
                return ResourceManager.GetString("Email_SeeAttachment", resourceCulture);
            }
        }
        
        public static string Email_Subject {
            get {
                return ResourceManager.GetString("Email_Subject", resourceCulture);
            }
        }
        
        public static string Email_TestBody {
            get {
                return ResourceManager.GetString("Email_TestBody", resourceCulture);
            }
        }
        
        public static string Email_TestSubject {
            get {
                return ResourceManager.GetString("Email_TestSubject", resourceCulture);
            }
        }
        
        public static string Event_AccessDenied {
            get {
                return ResourceManager.GetString("Event_AccessDenied", resourceCulture);
            }
        }
        
        public static string Event_ActionAfterDone {
            get {
                return ResourceManager.GetString("Event_ActionAfterDone", resourceCulture);
            }
        }
        
        public static string Event_ActionAfterFailed {
            get {
                return ResourceManager.GetString("Event_ActionAfterFailed", resourceCulture);
            }
        }
        
        public static string Event_ActionBeforeDone {
            get {
                return ResourceManager.GetString("Event_ActionBeforeDone", resourceCulture);
            }
        }
        
        public static string Event_ActionBeforeFailed {
            get {
                return ResourceManager.GetString("Event_ActionBeforeFailed", resourceCulture);
            }
        }
        
        public static string Event_ActionSkipped {
            get {
                return ResourceManager.GetString("Event_ActionSkipped", resourceCulture);
            }
        }
        
        public static string Event_BackupStoppedByAction {
            get {
                return ResourceManager.GetString("Event_BackupStoppedByAction", resourceCulture);
            }
        }
        
        public static string Event_BitLockerAlreadyUnlocked {
            get {
                return ResourceManager.GetString("Event_BitLockerAlreadyUnlocked", resourceCulture);
            }
        }
        
        public static string Event_BitLockerNoPassword {
            get {
                return ResourceManager.GetString("Event_BitLockerNoPassword", resourceCulture);
            }
        }
        
        public static string Event_BitLockerNotEncrypted {
            get {
                return ResourceManager.GetString("Event_BitLockerNotEncrypted", resourceCulture);
            }
        }
        
        public static string Event_BitLockerRelocked {
            get {
                return ResourceManager.GetString("Event_BitLockerRelocked", resourceCulture);
            }
        }
        
        public static string Event_BitLockerRelockFailed {
            get {
                return ResourceManager.GetString("Event_BitLockerRelockFailed", resourceCulture);
            }
        }
        
        public static string Event_BitLockerUnlocked {
            get {
                return ResourceManager.GetString("Event_BitLockerUnlocked", resourceCulture);
            }
        }
        
        public static string Event_BitLockerUnlockFailed {
            get {
                return ResourceManager.GetString("Event_BitLockerUnlockFailed", resourceCulture);
            }
        }
        
        public static string Event_BitLockerUnsupported {
            get {
                return ResourceManager.GetString("Event_BitLockerUnsupported", resourceCulture);
            }
        }
        
        public static string Event_BitLockerWrongPassword {
            get {
                return ResourceManager.GetString("Event_BitLockerWrongPassword", resourceCulture);
            }
        }
        
        public static string Event_Cancelled {
            get {
                return ResourceManager.GetString("Event_Cancelled", resourceCulture);
            }
        }
        
        public static string Event_ChangedDuringCopy {
            get {
                return ResourceManager.GetString("Event_ChangedDuringCopy", resourceCulture);
            }
        }
        
        public static string Event_CloudFileSkipped {
            get {
                return ResourceManager.GetString("Event_CloudFileSkipped", resourceCulture);
            }
        }
        
        public static string Event_ConfigCopyFailed {
            get {
                return ResourceManager.GetString("Event_ConfigCopyFailed", resourceCulture);
            }
        }
        
        public static string Event_ConfigCopySaved {
            get {
                return ResourceManager.GetString("Event_ConfigCopySaved", resourceCulture);
            }
        }
        
        public static string Event_DeletionsSkipped {
            get {
                return ResourceManager.GetString("Event_DeletionsSkipped", resourceCulture);
            }
        }
        
        public static string Event_DestinationNotReady {
            get {
                return ResourceManager.GetString("Event_DestinationNotReady", resourceCulture);
            }
        }
        
        public static string Event_DestinationReady {
            get {
                return ResourceManager.GetString("Event_DestinationReady", resourceCulture);
            }
        }
        
        public static string Event_DestinationUnavailable {
            get {
                return ResourceManager.GetString("Event_DestinationUnavailable", resourceCulture);
            }
        }
        
        public static string Event_DiskFull {
            get {
                return ResourceManager.GetString("Event_DiskFull", resourceCulture);
            }
        }
        
        public static string Event_EmailFailed {
            get {
                return ResourceManager.GetString("Event_EmailFailed", resourceCulture);
            }
        }
        
        public static string Event_EmailSent {
            get {
                return ResourceManager.GetString("Event_EmailSent", resourceCulture);
            }
        }
        
        public static string Event_FileInUse {
            get {
                return ResourceManager.GetString("Event_FileInUse", resourceCulture);
            }
        }
        
        public static string Event_InsufficientSpace {
            get {
                return ResourceManager.GetString("Event_InsufficientSpace", resourceCulture);
            }
        }
        
        public static string Event_Interrupted {
            get {
                return ResourceManager.GetString("Event_Interrupted", resourceCulture);
            }
        }
        
        public static string Event_LargeFileLeftBackup {
            get {
                return ResourceManager.GetString("Event_LargeFileLeftBackup", resourceCulture);
            }
        }
        
        public static string Event_LargeFileSkipped {
            get {
                return ResourceManager.GetString("Event_LargeFileSkipped", resourceCulture);
            }
        }
        
        public static string Event_LinkSkipped {
            get {
                return ResourceManager.GetString("Event_LinkSkipped", resourceCulture);
            }
        }
        
        public static string Event_LongPathsInBackup {
            get {
                return ResourceManager.GetString("Event_LongPathsInBackup", resourceCulture);
            }
        }
        
        public static string Event_LowDiskSpace {
            get {
                return ResourceManager.GetString("Event_LowDiskSpace", resourceCulture);
            }
        }
        
        public static string Event_MassDeletionBlocked {
            get {
                return ResourceManager.GetString("Event_MassDeletionBlocked", resourceCulture);
            }
        }
        
        public static string Event_MissedRun {
            get {
                return ResourceManager.GetString("Event_MissedRun", resourceCulture);
            }
        }
        
        public static string Event_NetworkCredentialsRejected {
            get {
                return ResourceManager.GetString("Event_NetworkCredentialsRejected", resourceCulture);
            }
        }
        
        public static string Event_NetworkError {
            get {
                return ResourceManager.GetString("Event_NetworkError", resourceCulture);
            }
        }
        
        public static string Event_NetworkPathNotFound {
            get {
                return ResourceManager.GetString("Event_NetworkPathNotFound", resourceCulture);
            }
        }
        
        public static string Event_NotFound {
            get {
                return ResourceManager.GetString("Event_NotFound", resourceCulture);
            }
        }
        
        public static string Event_OptionalDestinationSkipped {
            get {
                return ResourceManager.GetString("Event_OptionalDestinationSkipped", resourceCulture);
            }
        }
        
        public static string Event_OptionalDestinationStale {
            get {
                return ResourceManager.GetString("Event_OptionalDestinationStale", resourceCulture);
            }
        }
        
        public static string Event_OtherBackupSkipped {
            get {
                return ResourceManager.GetString("Event_OtherBackupSkipped", resourceCulture);
            }
        }
        
        public static string Event_PathTooLong {
            get {
                return ResourceManager.GetString("Event_PathTooLong", resourceCulture);
            }
        }
        
        public static string Event_PowerCancelledByUser {
            get {
                return ResourceManager.GetString("Event_PowerCancelledByUser", resourceCulture);
            }
        }
        
        public static string Event_PowerCancelledInWindow {
            get {
                return ResourceManager.GetString("Event_PowerCancelledInWindow", resourceCulture);
            }
        }
        
        public static string Event_PowerFailed {
            get {
                return ResourceManager.GetString("Event_PowerFailed", resourceCulture);
            }
        }
        
        public static string Event_PowerStarted {
            get {
                return ResourceManager.GetString("Event_PowerStarted", resourceCulture);
            }
        }
        
        public static string Event_ReadError {
            get {
                return ResourceManager.GetString("Event_ReadError", resourceCulture);
            }
        }
        
        public static string Event_RotatingVerifyAllChecked {
            get {
                return ResourceManager.GetString("Event_RotatingVerifyAllChecked", resourceCulture);
            }
        }
        
        public static string Event_RotatingVerifyDone {
            get {
                return ResourceManager.GetString("Event_RotatingVerifyDone", resourceCulture);
            }
        }
        
        public static string Event_RotatingVerifyNeverChecked {
            get {
                return ResourceManager.GetString("Event_RotatingVerifyNeverChecked", resourceCulture);
            }
        }
        
        public static string Event_RotationDiskDamaged {
            get {
                return ResourceManager.GetString("Event_RotationDiskDamaged", resourceCulture);
            }
        }
        
        public static string Event_RotationDiskFound {
            get {
                return ResourceManager.GetString("Event_RotationDiskFound", resourceCulture);
            }
        }
        
        public static string Event_RotationDiskNotRegistered {
            get {
                return ResourceManager.GetString("Event_RotationDiskNotRegistered", resourceCulture);
            }
        }
        
        public static string Event_RotationDiskOtherTask {
            get {
                return ResourceManager.GetString("Event_RotationDiskOtherTask", resourceCulture);
            }
        }
        
        public static string Event_RotationDiskSerialChanged {
            get {
                return ResourceManager.GetString("Event_RotationDiskSerialChanged", resourceCulture);
            }
        }
        
        public static string Event_RotationDiskStale {
            get {
                return ResourceManager.GetString("Event_RotationDiskStale", resourceCulture);
            }
        }
        
        public static string Event_RotationDiskUnknown {
            get {
                return ResourceManager.GetString("Event_RotationDiskUnknown", resourceCulture);
            }
        }
        
        public static string Event_RunFinished {
            get {
                return ResourceManager.GetString("Event_RunFinished", resourceCulture);
            }
        }
        
        public static string Event_RunStarted {
            get {
                return ResourceManager.GetString("Event_RunStarted", resourceCulture);
            }
        }
        
        public static string Event_ScheduledRun {
            get {
                return ResourceManager.GetString("Event_ScheduledRun", resourceCulture);
            }
        }
        
        public static string Event_ShadowCopyCreated {
            get {
                return ResourceManager.GetString("Event_ShadowCopyCreated", resourceCulture);
            }
        }
        
        public static string Event_ShadowCopyFailed {
            get {
                return ResourceManager.GetString("Event_ShadowCopyFailed", resourceCulture);
            }
        }
        
        public static string Event_ShadowCopyUsed {
            get {
                return ResourceManager.GetString("Event_ShadowCopyUsed", resourceCulture);
            }
        }
        
        public static string Event_SimulatedRun {
            get {
                return ResourceManager.GetString("Event_SimulatedRun", resourceCulture);
            }
        }
        
        public static string Event_SourceFileVanished {
            get {
                return ResourceManager.GetString("Event_SourceFileVanished", resourceCulture);
            }
        }
        
        public static string Event_SourceMissing {
            get {
                return ResourceManager.GetString("Event_SourceMissing", resourceCulture);
            }
        }
        
        public static string Event_StaleTempRemoved {
            get {
                return ResourceManager.GetString("Event_StaleTempRemoved", resourceCulture);
            }
        }
        
        public static string Event_UnexpectedError {
            get {
                return ResourceManager.GetString("Event_UnexpectedError", resourceCulture);
            }
        }
        
        public static string Event_Unknown {
            get {
                return ResourceManager.GetString("Event_Unknown", resourceCulture);
            }
        }
        
        public static string Event_VerificationRun {
            get {
                return ResourceManager.GetString("Event_VerificationRun", resourceCulture);
            }
        }
        
        public static string Event_VerifyBuffered {
            get {
                return ResourceManager.GetString("Event_VerifyBuffered", resourceCulture);
            }
        }
        
        public static string Event_VerifyDamaged {
            get {
                return ResourceManager.GetString("Event_VerifyDamaged", resourceCulture);
            }
        }
        
        public static string Event_VerifyMismatch {
            get {
                return ResourceManager.GetString("Event_VerifyMismatch", resourceCulture);
            }
        }
        
        public static string Event_VerifyMissing {
            get {
                return ResourceManager.GetString("Event_VerifyMissing", resourceCulture);
            }
        }
        
        public static string Event_VerifyMissingForgotten {
            get {
                return ResourceManager.GetString("Event_VerifyMissingForgotten", resourceCulture);
            }
        }
        
        public static string Event_VerifyNotRepairable {
            get {
                return ResourceManager.GetString("Event_VerifyNotRepairable", resourceCulture);
            }
        }
        
        public static string Event_VerifyOutOfDate {
            get {
                return ResourceManager.GetString("Event_VerifyOutOfDate", resourceCulture);
            }
        }
        
        public static string Event_VerifyRecopied {
            get {
                return ResourceManager.GetString("Event_VerifyRecopied", resourceCulture);
            }
        }
        
        public static string Event_VerifyRepaired {
            get {
                return ResourceManager.GetString("Event_VerifyRepaired", resourceCulture);
            }
        }
        
        public static string Event_VerifyUnreadable {
            get {
                return ResourceManager.GetString("Event_VerifyUnreadable", resourceCulture);
            }
        }
        
        public static string Event_VerifyUntracked {
            get {
                return ResourceManager.GetString("Event_VerifyUntracked", resourceCulture);
            }
        }
        
        public static string Event_VersionsPruned {
            get {
                return ResourceManager.GetString("Event_VersionsPruned", resourceCulture);
            }
        }
        
        public static string Event_VersionsPruneFailed {
            get {
                return ResourceManager.GetString("Event_VersionsPruneFailed", resourceCulture);
            }
        }
        
        public static string Level_Error {
            get {
                return ResourceManager.GetString("Level_Error", resourceCulture);
            }
        }
        
        public static string Level_Info {
            get {
                return ResourceManager.GetString("Level_Info", resourceCulture);
            }
        }
        
        public static string Level_Note {
            get {
                return ResourceManager.GetString("Level_Note", resourceCulture);
            }
        }
        
        public static string Level_Warning {
            get {
                return ResourceManager.GetString("Level_Warning", resourceCulture);
            }
        }
        
        public static string Mode_MirrorShort {
            get {
                return ResourceManager.GetString("Mode_MirrorShort", resourceCulture);
            }
        }
        
        public static string Mode_VersionedShort {
            get {
                return ResourceManager.GetString("Mode_VersionedShort", resourceCulture);
            }
        }
        
        public static string Overdue_Advice {
            get {
                return ResourceManager.GetString("Overdue_Advice", resourceCulture);
            }
        }
        
        public static string Overdue_Body {
            get {
                return ResourceManager.GetString("Overdue_Body", resourceCulture);
            }
        }
        
        public static string Overdue_LastSuccess {
            get {
                return ResourceManager.GetString("Overdue_LastSuccess", resourceCulture);
            }
        }
        
        public static string Overdue_NoSuccess {
            get {
                return ResourceManager.GetString("Overdue_NoSuccess", resourceCulture);
            }
        }
        
        public static string Overdue_Repeat {
            get {
                return ResourceManager.GetString("Overdue_Repeat", resourceCulture);
            }
        }
        
        public static string Overdue_Subject {
            get {
                return ResourceManager.GetString("Overdue_Subject", resourceCulture);
            }
        }
        
        public static string Overdue_Text {
            get {
                return ResourceManager.GetString("Overdue_Text", resourceCulture);
            }
        }
        
        public static string Power_AskHibernate {
            get {
                return ResourceManager.GetString("Power_AskHibernate", resourceCulture);
            }
        }
        
        public static string Power_AskRestart {
            get {
                return ResourceManager.GetString("Power_AskRestart", resourceCulture);
            }
        }
        
        public static string Power_AskShutdown {
            get {
                return ResourceManager.GetString("Power_AskShutdown", resourceCulture);
            }
        }
        
        public static string Power_AskSleep {
            get {
                return ResourceManager.GetString("Power_AskSleep", resourceCulture);
            }
        }
        
        public static string Power_Failed {
            get {
                return ResourceManager.GetString("Power_Failed", resourceCulture);
            }
        }
        
        public static string Power_NoHibernation {
            get {
                return ResourceManager.GetString("Power_NoHibernation", resourceCulture);
            }
        }
        
        public static string PowerPrompt_DontRestart {
            get {
                return ResourceManager.GetString("PowerPrompt_DontRestart", resourceCulture);
            }
        }
        
        public static string PowerPrompt_Finished {
            get {
                return ResourceManager.GetString("PowerPrompt_Finished", resourceCulture);
            }
        }
        
        public static string PowerPrompt_Hibernate {
            get {
                return ResourceManager.GetString("PowerPrompt_Hibernate", resourceCulture);
            }
        }
        
        public static string PowerPrompt_KeepOn {
            get {
                return ResourceManager.GetString("PowerPrompt_KeepOn", resourceCulture);
            }
        }
        
        public static string PowerPrompt_NowHibernate {
            get {
                return ResourceManager.GetString("PowerPrompt_NowHibernate", resourceCulture);
            }
        }
        
        public static string PowerPrompt_NowRestart {
            get {
                return ResourceManager.GetString("PowerPrompt_NowRestart", resourceCulture);
            }
        }
        
        public static string PowerPrompt_NowShutdown {
            get {
                return ResourceManager.GetString("PowerPrompt_NowShutdown", resourceCulture);
            }
        }
        
        public static string PowerPrompt_NowSleep {
            get {
                return ResourceManager.GetString("PowerPrompt_NowSleep", resourceCulture);
            }
        }
        
        public static string PowerPrompt_OneSecond {
            get {
                return ResourceManager.GetString("PowerPrompt_OneSecond", resourceCulture);
            }
        }
        
        public static string PowerPrompt_Restart {
            get {
                return ResourceManager.GetString("PowerPrompt_Restart", resourceCulture);
            }
        }
        
        public static string PowerPrompt_Seconds {
            get {
                return ResourceManager.GetString("PowerPrompt_Seconds", resourceCulture);
            }
        }
        
        public static string PowerPrompt_Shutdown {
            get {
                return ResourceManager.GetString("PowerPrompt_Shutdown", resourceCulture);
            }
        }
        
        public static string PowerPrompt_Sleep {
            get {
                return ResourceManager.GetString("PowerPrompt_Sleep", resourceCulture);
            }
        }
        
        public static string Report_ColAction {
            get {
                return ResourceManager.GetString("Report_ColAction", resourceCulture);
            }
        }
        
        public static string Report_ColPath {
            get {
                return ResourceManager.GetString("Report_ColPath", resourceCulture);
            }
        }
        
        public static string Report_ColSize {
            get {
                return ResourceManager.GetString("Report_ColSize", resourceCulture);
            }
        }
        
        public static string Report_ColTarget {
            get {
                return ResourceManager.GetString("Report_ColTarget", resourceCulture);
            }
        }
        
        public static string Report_ColVerified {
            get {
                return ResourceManager.GetString("Report_ColVerified", resourceCulture);
            }
        }
        
        public static string Report_Computer {
            get {
                return ResourceManager.GetString("Report_Computer", resourceCulture);
            }
        }
        
        public static string Report_Destination {
            get {
                return ResourceManager.GetString("Report_Destination", resourceCulture);
            }
        }
        
        public static string Report_DestinationN {
            get {
                return ResourceManager.GetString("Report_DestinationN", resourceCulture);
            }
        }
        
        public static string Report_Files {
            get {
                return ResourceManager.GetString("Report_Files", resourceCulture);
            }
        }
        
        public static string Report_FilesTruncated {
            get {
                return ResourceManager.GetString("Report_FilesTruncated", resourceCulture);
            }
        }
        
        public static string Report_Footer {
            get {
                return ResourceManager.GetString("Report_Footer", resourceCulture);
            }
        }
        
        public static string Report_Mode {
            get {
                return ResourceManager.GetString("Report_Mode", resourceCulture);
            }
        }
        
        public static string Report_MoreProblems {
            get {
                return ResourceManager.GetString("Report_MoreProblems", resourceCulture);
            }
        }
        
        public static string Report_MoreProblemsInLog {
            get {
                return ResourceManager.GetString("Report_MoreProblemsInLog", resourceCulture);
            }
        }
        
        public static string Report_NoFiles {
            get {
                return ResourceManager.GetString("Report_NoFiles", resourceCulture);
            }
        }
        
        public static string Report_NoProblems {
            get {
                return ResourceManager.GetString("Report_NoProblems", resourceCulture);
            }
        }
        
        public static string Report_OnTarget {
            get {
                return ResourceManager.GetString("Report_OnTarget", resourceCulture);
            }
        }
        
        public static string Report_Problems {
            get {
                return ResourceManager.GetString("Report_Problems", resourceCulture);
            }
        }
        
        public static string Report_Simulated {
            get {
                return ResourceManager.GetString("Report_Simulated", resourceCulture);
            }
        }
        
        public static string Report_Sources {
            get {
                return ResourceManager.GetString("Report_Sources", resourceCulture);
            }
        }
        
        public static string Report_Started {
            get {
                return ResourceManager.GetString("Report_Started", resourceCulture);
            }
        }
        
        public static string Report_Summary {
            get {
                return ResourceManager.GetString("Report_Summary", resourceCulture);
            }
        }
        
        public static string Report_SummaryN {
            get {
                return ResourceManager.GetString("Report_SummaryN", resourceCulture);
            }
        }
        
        public static string Report_Title {
            get {
                return ResourceManager.GetString("Report_Title", resourceCulture);
            }
        }
        
        public static string Report_Verification {
            get {
                return ResourceManager.GetString("Report_Verification", resourceCulture);
            }
        }
        
        public static string Report_VerificationName {
            get {
                return ResourceManager.GetString("Report_VerificationName", resourceCulture);
            }
        }
        
        public static string Stat_Checked {
            get {
                return ResourceManager.GetString("Stat_Checked", resourceCulture);
            }
        }
        
        public static string Stat_Copied {
            get {
                return ResourceManager.GetString("Stat_Copied", resourceCulture);
            }
        }
        
        public static string Stat_Damaged {
            get {
                return ResourceManager.GetString("Stat_Damaged", resourceCulture);
            }
        }
        
        public static string Stat_Data {
            get {
                return ResourceManager.GetString("Stat_Data", resourceCulture);
            }
        }
        
        public static string Stat_DataToCopy {
            get {
                return ResourceManager.GetString("Stat_DataToCopy", resourceCulture);
            }
        }
        
        public static string Stat_Deleted {
            get {
                return ResourceManager.GetString("Stat_Deleted", resourceCulture);
            }
        }
        
        public static string Stat_Duration {
            get {
                return ResourceManager.GetString("Stat_Duration", resourceCulture);
            }
        }
        
        public static string Stat_Failed {
            get {
                return ResourceManager.GetString("Stat_Failed", resourceCulture);
            }
        }
        
        public static string Stat_Intact {
            get {
                return ResourceManager.GetString("Stat_Intact", resourceCulture);
            }
        }
        
        public static string Stat_Mismatch {
            get {
                return ResourceManager.GetString("Stat_Mismatch", resourceCulture);
            }
        }
        
        public static string Stat_MissingInBackup {
            get {
                return ResourceManager.GetString("Stat_MissingInBackup", resourceCulture);
            }
        }
        
        public static string Stat_NotRepaired {
            get {
                return ResourceManager.GetString("Stat_NotRepaired", resourceCulture);
            }
        }
        
        public static string Stat_OutOfDate {
            get {
                return ResourceManager.GetString("Stat_OutOfDate", resourceCulture);
            }
        }
        
        public static string Stat_Recopied {
            get {
                return ResourceManager.GetString("Stat_Recopied", resourceCulture);
            }
        }
        
        public static string Stat_Repaired {
            get {
                return ResourceManager.GetString("Stat_Repaired", resourceCulture);
            }
        }
        
        public static string Stat_RotationChecked {
            get {
                return ResourceManager.GetString("Stat_RotationChecked", resourceCulture);
            }
        }
        
        public static string Stat_Scanned {
            get {
                return ResourceManager.GetString("Stat_Scanned", resourceCulture);
            }
        }
        
        public static string Stat_Skipped {
            get {
                return ResourceManager.GetString("Stat_Skipped", resourceCulture);
            }
        }
        
        public static string Stat_SourceSize {
            get {
                return ResourceManager.GetString("Stat_SourceSize", resourceCulture);
            }
        }
        
        public static string Stat_Speed {
            get {
                return ResourceManager.GetString("Stat_Speed", resourceCulture);
            }
        }
        
        public static string Stat_ToCopy {
            get {
                return ResourceManager.GetString("Stat_ToCopy", resourceCulture);
            }
        }
        
        public static string Stat_ToDelete {
            get {
                return ResourceManager.GetString("Stat_ToDelete", resourceCulture);
            }
        }
        
        public static string Stat_Unchanged {
            get {
                return ResourceManager.GetString("Stat_Unchanged", resourceCulture);
            }
        }
        
        public static string Stat_Verified {
            get {
                return ResourceManager.GetString("Stat_Verified", resourceCulture);
            }
        }
        
        public static string Stat_Versions {
            get {
                return ResourceManager.GetString("Stat_Versions", resourceCulture);
            }
        }
        
        public static string Status_Cancelled {
            get {
                return ResourceManager.GetString("Status_Cancelled", resourceCulture);
            }
        }
        
        public static string Status_Failed {
            get {
                return ResourceManager.GetString("Status_Failed", resourceCulture);
            }
        }
        
        public static string Status_Running {
            get {
                return ResourceManager.GetString("Status_Running", resourceCulture);
            }
        }
        
        public static string Status_Skipped {
            get {
                return ResourceManager.GetString("Status_Skipped", resourceCulture);
            }
        }
        
        public static string Status_Success {
            get {
                return ResourceManager.GetString("Status_Success", resourceCulture);
            }
        }
        
        public static string Status_Warning {
            get {
                return ResourceManager.GetString("Status_Warning", resourceCulture);
            }
        }
        
        public static string Time_Hours {
            get {
                return ResourceManager.GetString("Time_Hours", resourceCulture);
            }
        }
        
        public static string Time_Minutes {
            get {
                return ResourceManager.GetString("Time_Minutes", resourceCulture);
            }
        }
        
        public static string Time_Seconds {
            get {
                return ResourceManager.GetString("Time_Seconds", resourceCulture);
            }
        }
        
        public static string Tip_StatChecked {
            get {
                return ResourceManager.GetString("Tip_StatChecked", resourceCulture);
            }
        }
        
        public static string Tip_StatDamaged {
            get {
                return ResourceManager.GetString("Tip_StatDamaged", resourceCulture);
            }
        }
        
        public static string Tip_StatDeleted {
            get {
                return ResourceManager.GetString("Tip_StatDeleted", resourceCulture);
            }
        }
        
        public static string Tip_StatFailed {
            get {
                return ResourceManager.GetString("Tip_StatFailed", resourceCulture);
            }
        }
        
        public static string Tip_StatMissingInBackup {
            get {
                return ResourceManager.GetString("Tip_StatMissingInBackup", resourceCulture);
            }
        }
        
        public static string Tip_StatNotRepaired {
            get {
                return ResourceManager.GetString("Tip_StatNotRepaired", resourceCulture);
            }
        }
        
        public static string Tip_StatOutOfDate {
            get {
                return ResourceManager.GetString("Tip_StatOutOfDate", resourceCulture);
            }
        }
        
        public static string Tip_StatRepaired {
            get {
                return ResourceManager.GetString("Tip_StatRepaired", resourceCulture);
            }
        }
        
        public static string Tip_StatRotationChecked {
            get {
                return ResourceManager.GetString("Tip_StatRotationChecked", resourceCulture);
            }
        }
        
        public static string Tip_StatSkipped {
            get {
                return ResourceManager.GetString("Tip_StatSkipped", resourceCulture);
            }
        }
        
        public static string Tip_StatSpeed {
            get {
                return ResourceManager.GetString("Tip_StatSpeed", resourceCulture);
            }
        }
        
        public static string Tip_StatSpeedWholeRun {
            get {
                return ResourceManager.GetString("Tip_StatSpeedWholeRun", resourceCulture);
            }
        }
        
        public static string Tip_StatUnchanged {
            get {
                return ResourceManager.GetString("Tip_StatUnchanged", resourceCulture);
            }
        }
        
        public static string Tip_StatVersions {
            get {
                return ResourceManager.GetString("Tip_StatVersions", resourceCulture);
            }
        }
        
        public static string Type_Full {
            get {
                return ResourceManager.GetString("Type_Full", resourceCulture);
            }
        }
        
        public static string Type_Incremental {
            get {
                return ResourceManager.GetString("Type_Incremental", resourceCulture);
            }
        }
    }
}
