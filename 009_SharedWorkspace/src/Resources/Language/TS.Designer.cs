namespace SharedWorkspace.Resources.Language {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class TS {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal TS() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SharedWorkspace.Resources.Language.TS", typeof(TS).Assembly);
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

        public static string _delete {
            get {
                return ResourceManager.GetString("_delete", resourceCulture);
            }
        }
        
        public static string Accept_EULA {
            get {
                return ResourceManager.GetString("Accept_EULA", resourceCulture);
            }
        }
        
        public static string Access {
            get {
                return ResourceManager.GetString("Access", resourceCulture);
            }
        }
        
        public static string Activate_subscription {
            get {
                return ResourceManager.GetString("Activate_subscription", resourceCulture);
            }
        }
        
        public static string add_user {
            get {
                return ResourceManager.GetString("add_user", resourceCulture);
            }
        }
        
        public static string Admin {
            get {
                return ResourceManager.GetString("Admin", resourceCulture);
            }
        }
        
        public static string All_tasks_saved {
            get {
                return ResourceManager.GetString("All_tasks_saved", resourceCulture);
            }
        }
        
        public static string All_users_successfully_added {
            get {
                return ResourceManager.GetString("All_users_successfully_added", resourceCulture);
            }
        }
        
        public static string April {
            get {
                return ResourceManager.GetString("April", resourceCulture);
            }
        }
        
        public static string Are_you_sure_you_want_to_activate_your_subscription {
            get {
                return ResourceManager.GetString("Are_you_sure_you_want_to_activate_your_subscription", resourceCulture);
            }
        }
        
        public static string Are_you_sure_you_want_to_cancel_your_subscription {
            get {
                return ResourceManager.GetString("Are_you_sure_you_want_to_cancel_your_subscription", resourceCulture);
            }
        }
        
        public static string Are_you_sure_you_want_to_delete_the_file {
            get {
                return ResourceManager.GetString("Are_you_sure_you_want_to_delete_the_file", resourceCulture);
            }
        }
        
        public static string Are_you_sure_you_want_to_delete_the_folder {
            get {
                return ResourceManager.GetString("Are_you_sure_you_want_to_delete_the_folder", resourceCulture);
            }
        }
        
        public static string Are_you_sure_you_want_to_delete_the_group {
            get {
                return ResourceManager.GetString("Are_you_sure_you_want_to_delete_the_group", resourceCulture);
            }
        }
        
        public static string Are_you_sure_you_want_to_delete_the_user {
            get {
                return ResourceManager.GetString("Are_you_sure_you_want_to_delete_the_user", resourceCulture);
            }
        }
        
        public static string Are_you_sure_you_want_to_remove_the_task {
            get {
                return ResourceManager.GetString("Are_you_sure_you_want_to_remove_the_task", resourceCulture);
            }
        }
        
        public static string Are_you_sure_you_want_to_remove_the_user {
            get {
                return ResourceManager.GetString("Are_you_sure_you_want_to_remove_the_user", resourceCulture);
            }
        }
        
        public static string August {
            get {
                return ResourceManager.GetString("August", resourceCulture);
            }
        }
        
        public static string Be_sure_to_restart_browser {
            get {
                return ResourceManager.GetString("Be_sure_to_restart_browser", resourceCulture);
            }
        }
        
        public static string byte_abb {
            get {
                return ResourceManager.GetString("byte_abb", resourceCulture);
            }
        }
        
        public static string Can_not_upload_to_folder_owner {
            get {
                return ResourceManager.GetString("Can_not_upload_to_folder_owner", resourceCulture);
            }
        }
        
        public static string cancel {
            get {
                return ResourceManager.GetString("cancel", resourceCulture);
            }
        }
        
        public static string Cancel_subscription {
            get {
                return ResourceManager.GetString("Cancel_subscription", resourceCulture);
            }
        }
        
        public static string Chrome_on_Windows {
            get {
                return ResourceManager.GetString("Chrome_on_Windows", resourceCulture);
            }
        }
        
        public static string Company_name_updated {
            get {
                return ResourceManager.GetString("Company_name_updated", resourceCulture);
            }
        }
        
        public static string Complete {
            get {
                return ResourceManager.GetString("Complete", resourceCulture);
            }
        }
        
        public static string Continue {
            get {
                return ResourceManager.GetString("Continue", resourceCulture);
            }
        }
        
        public static string Could_not_edit_user {
            get {
                return ResourceManager.GetString("Could_not_edit_user", resourceCulture);
            }
        }
        
        public static string Covers_aditional_users_up_until_next_payment_date {
            get {
                return ResourceManager.GetString("Covers_aditional_users_up_until_next_payment_date", resourceCulture);
            }
        }
        
        public static string Create_User {
            get {
                return ResourceManager.GetString("Create_User", resourceCulture);
            }
        }
        
        public static string dateformatstring {
            get {
                return ResourceManager.GetString("dateformatstring", resourceCulture);
            }
        }
        
        public static string December {
            get {
                return ResourceManager.GetString("December", resourceCulture);
            }
        }
        
        public static string Delete_User {
            get {
                return ResourceManager.GetString("Delete_User", resourceCulture);
            }
        }
        
        public static string Do_you_want_to_save_your_changes {
            get {
                return ResourceManager.GetString("Do_you_want_to_save_your_changes", resourceCulture);
            }
        }
        
        public static string Download {
            get {
                return ResourceManager.GetString("Download", resourceCulture);
            }
        }
        
        public static string Download_plugin {
            get {
                return ResourceManager.GetString("Download_plugin", resourceCulture);
            }
        }
        
        public static string Duration_must_be_a_number {
            get {
                return ResourceManager.GetString("Duration_must_be_a_number", resourceCulture);
            }
        }
        
        public static string Duration_must_be_larger_than_0 {
            get {
                return ResourceManager.GetString("Duration_must_be_larger_than_0", resourceCulture);
            }
        }
        
        public static string Email {
            get {
                return ResourceManager.GetString("Email", resourceCulture);
            }
        }
        
        public static string Email_already_added {
            get {
                return ResourceManager.GetString("Email_already_added", resourceCulture);
            }
        }
        
        public static string EmailColaborators {
            get {
                return ResourceManager.GetString("EmailColaborators", resourceCulture);
            }
        }
        
        public static string Emails_sent_successfully {
            get {
                return ResourceManager.GetString("Emails_sent_successfully", resourceCulture);
            }
        }
        
        public static string Error {
            get {
                return ResourceManager.GetString("Error", resourceCulture);
            }
        }
        
        public static string Error_File_located_in_shared_folder {
            get {
                return ResourceManager.GetString("Error_File_located_in_shared_folder", resourceCulture);
            }
        }
        
        public static string Error_File_too_big {
            get {
                return ResourceManager.GetString("Error_File_too_big", resourceCulture);
            }
        }
        
        public static string Failed_to_activate_subscription {
            get {
                return ResourceManager.GetString("Failed_to_activate_subscription", resourceCulture);
            }
        }
        
        public static string Failed_to_cancel_subscription {
            get {
                return ResourceManager.GetString("Failed_to_cancel_subscription", resourceCulture);
            }
        }
        
        public static string Failed_to_change_license_count {
            get {
                return ResourceManager.GetString("Failed_to_change_license_count", resourceCulture);
            }
        }
        
        public static string Failed_to_create_group {
            get {
                return ResourceManager.GetString("Failed_to_create_group", resourceCulture);
            }
        }
        
        public static string Failed_to_create_subfolder {
            get {
                return ResourceManager.GetString("Failed_to_create_subfolder", resourceCulture);
            }
        }
        
        public static string Failed_to_create_user {
            get {
                return ResourceManager.GetString("Failed_to_create_user", resourceCulture);
            }
        }
        
        public static string Failed_to_delete_file {
            get {
                return ResourceManager.GetString("Failed_to_delete_file", resourceCulture);
            }
        }
        
        public static string Failed_to_delete_folder {
            get {
                return ResourceManager.GetString("Failed_to_delete_folder", resourceCulture);
            }
        }
        
        public static string Failed_to_delete_group {
            get {
                return ResourceManager.GetString("Failed_to_delete_group", resourceCulture);
            }
        }
        
        public static string Failed_to_delete_task {
            get {
                return ResourceManager.GetString("Failed_to_delete_task", resourceCulture);
            }
        }
        
        public static string Failed_to_delete_user {
            get {
                return ResourceManager.GetString("Failed_to_delete_user", resourceCulture);
            }
        }
        
        public static string Failed_to_get_associates {
            get {
                return ResourceManager.GetString("Failed_to_get_associates", resourceCulture);
            }
        }
        
        public static string Failed_to_get_sharing {
            get {
                return ResourceManager.GetString("Failed_to_get_sharing", resourceCulture);
            }
        }
        
        public static string Failed_to_get_storageusage {
            get {
                return ResourceManager.GetString("Failed_to_get_storageusage", resourceCulture);
            }
        }
        
        public static string Failed_to_invite_user {
            get {
                return ResourceManager.GetString("Failed_to_invite_user", resourceCulture);
            }
        }
        
        public static string Failed_to_load_groups {
            get {
                return ResourceManager.GetString("Failed_to_load_groups", resourceCulture);
            }
        }
        
        public static string Failed_To_Load_Info {
            get {
                return ResourceManager.GetString("Failed_To_Load_Info", resourceCulture);
            }
        }
        
        public static string Failed_to_load_shared_folder {
            get {
                return ResourceManager.GetString("Failed_to_load_shared_folder", resourceCulture);
            }
        }
        
        public static string Failed_to_load_tasks {
            get {
                return ResourceManager.GetString("Failed_to_load_tasks", resourceCulture);
            }
        }
        
        public static string Failed_to_load_users {
            get {
                return ResourceManager.GetString("Failed_to_load_users", resourceCulture);
            }
        }
        
        public static string Failed_to_move_file {
            get {
                return ResourceManager.GetString("Failed_to_move_file", resourceCulture);
            }
        }
        
        public static string Failed_to_move_folder {
            get {
                return ResourceManager.GetString("Failed_to_move_folder", resourceCulture);
            }
        }
        
        public static string Failed_to_rename_file {
            get {
                return ResourceManager.GetString("Failed_to_rename_file", resourceCulture);
            }
        }
        
        public static string Failed_to_rename_folder {
            get {
                return ResourceManager.GetString("Failed_to_rename_folder", resourceCulture);
            }
        }
        
        public static string Failed_to_send_mail {
            get {
                return ResourceManager.GetString("Failed_to_send_mail", resourceCulture);
            }
        }
        
        public static string Failed_to_set_sharing {
            get {
                return ResourceManager.GetString("Failed_to_set_sharing", resourceCulture);
            }
        }
        
        public static string Failed_to_update_group {
            get {
                return ResourceManager.GetString("Failed_to_update_group", resourceCulture);
            }
        }
        
        public static string Failed_To_Update_self {
            get {
                return ResourceManager.GetString("Failed_To_Update_self", resourceCulture);
            }
        }
        
        public static string Failed_to_update_task {
            get {
                return ResourceManager.GetString("Failed_to_update_task", resourceCulture);
            }
        }
        
        public static string Failed_to_upload_file {
            get {
                return ResourceManager.GetString("Failed_to_upload_file", resourceCulture);
            }
        }
        
        public static string February {
            get {
                return ResourceManager.GetString("February", resourceCulture);
            }
        }
        
        public static string Firefox_and_Opera_on_Windows {
            get {
                return ResourceManager.GetString("Firefox_and_Opera_on_Windows", resourceCulture);
            }
        }
        
        public static string Group {
            get {
                return ResourceManager.GetString("Group", resourceCulture);
            }
        }
        
        public static string Groups {
            get {
                return ResourceManager.GetString("Groups", resourceCulture);
            }
        }
        
        public static string Having_trouble_opening_a_mindview_file {
            get {
                return ResourceManager.GetString("Having_trouble_opening_a_mindview_file", resourceCulture);
            }
        }
        
        public static string Having_trouble_opening_file {
            get {
                return ResourceManager.GetString("Having_trouble_opening_file", resourceCulture);
            }
        }
        
        public static string Hours {
            get {
                return ResourceManager.GetString("Hours", resourceCulture);
            }
        }
        
        public static string I_agree_to_the {
            get {
                return ResourceManager.GetString("I_agree_to_the", resourceCulture);
            }
        }
        
        public static string If_you_still_have_trouble {
            get {
                return ResourceManager.GetString("If_you_still_have_trouble", resourceCulture);
            }
        }
        
        public static string If_your_document_did_not_open {
            get {
                return ResourceManager.GetString("If_your_document_did_not_open", resourceCulture);
            }
        }
        
        public static string Import {
            get {
                return ResourceManager.GetString("Import", resourceCulture);
            }
        }
        
        public static string Import_users {
            get {
                return ResourceManager.GetString("Import_users", resourceCulture);
            }
        }
        
        public static string Import_users_desc {
            get {
                return ResourceManager.GetString("Import_users_desc", resourceCulture);
            }
        }
        
        public static string Invalid_email {
            get {
                return ResourceManager.GetString("Invalid_email", resourceCulture);
            }
        }
        
        public static string Invalid_password {
            get {
                return ResourceManager.GetString("Invalid_password", resourceCulture);
            }
        }
        
        public static string Invite {
            get {
                return ResourceManager.GetString("Invite", resourceCulture);
            }
        }
        
        public static string Invite_a_user_belonging_to_another_customer {
            get {
                return ResourceManager.GetString("Invite_a_user_belonging_to_another_customer", resourceCulture);
            }
        }
        
        public static string January {
            get {
                return ResourceManager.GetString("January", resourceCulture);
            }
        }
        
        public static string July {
            get {
                return ResourceManager.GetString("July", resourceCulture);
            }
        }
        
        public static string June {
            get {
                return ResourceManager.GetString("June", resourceCulture);
            }
        }
        
        public static string kilbyte_abb {
            get {
                return ResourceManager.GetString("kilbyte_abb", resourceCulture);
            }
        }
        
        public static string Loading_folders_please_wait {
            get {
                return ResourceManager.GetString("Loading_folders_please_wait", resourceCulture);
            }
        }
        
        public static string Loading_tasks_please_wait {
            get {
                return ResourceManager.GetString("Loading_tasks_please_wait", resourceCulture);
            }
        }
        
        public static string Loading_users_please_wait {
            get {
                return ResourceManager.GetString("Loading_users_please_wait", resourceCulture);
            }
        }
        
        public static string March {
            get {
                return ResourceManager.GetString("March", resourceCulture);
            }
        }
        
        public static string May {
            get {
                return ResourceManager.GetString("May", resourceCulture);
            }
        }
        
        public static string megabyte_abb {
            get {
                return ResourceManager.GetString("megabyte_abb", resourceCulture);
            }
        }
        
        public static string Member {
            get {
                return ResourceManager.GetString("Member", resourceCulture);
            }
        }
        
        public static string Minutes {
            get {
                return ResourceManager.GetString("Minutes", resourceCulture);
            }
        }
        
        public static string Must_accept {
            get {
                return ResourceManager.GetString("Must_accept", resourceCulture);
            }
        }
        
        public static string Must_accept_to_continue {
            get {
                return ResourceManager.GetString("Must_accept_to_continue", resourceCulture);
            }
        }
        
        public static string My_Documents {
            get {
                return ResourceManager.GetString("My_Documents", resourceCulture);
            }
        }
        
        public static string MySettings_Confirm_delete {
            get {
                return ResourceManager.GetString("MySettings_Confirm_delete", resourceCulture);
            }
        }
        
        public static string MySettings_Delete_self_failed {
            get {
                return ResourceManager.GetString("MySettings_Delete_self_failed", resourceCulture);
            }
        }
        
        public static string MySettings_Delete_self_unknown_error {
            get {
                return ResourceManager.GetString("MySettings_Delete_self_unknown_error", resourceCulture);
            }
        }
        
        public static string MySettings_Delete_self_wrong_password {
            get {
                return ResourceManager.GetString("MySettings_Delete_self_wrong_password", resourceCulture);
            }
        }
        
        public static string MySettings_To_delete_your_user_account_Password {
            get {
                return ResourceManager.GetString("MySettings_To_delete_your_user_account_Password", resourceCulture);
            }
        }
        
        public static string Name_too_short {
            get {
                return ResourceManager.GetString("Name_too_short", resourceCulture);
            }
        }
        
        public static string New_Folder {
            get {
                return ResourceManager.GetString("New_Folder", resourceCulture);
            }
        }
        
        public static string NewGroup {
            get {
                return ResourceManager.GetString("NewGroup", resourceCulture);
            }
        }
        
        public static string No {
            get {
                return ResourceManager.GetString("No", resourceCulture);
            }
        }
        
        public static string No_space_available {
            get {
                return ResourceManager.GetString("No_space_available", resourceCulture);
            }
        }
        
        public static string Not_Shared {
            get {
                return ResourceManager.GetString("Not_Shared", resourceCulture);
            }
        }
        
        public static string November {
            get {
                return ResourceManager.GetString("November", resourceCulture);
            }
        }
        
        public static string October {
            get {
                return ResourceManager.GetString("October", resourceCulture);
            }
        }
        
        public static string Ok {
            get {
                return ResourceManager.GetString("Ok", resourceCulture);
            }
        }
        
        public static string One_or_more_tasks_has_been_altered {
            get {
                return ResourceManager.GetString("One_or_more_tasks_has_been_altered", resourceCulture);
            }
        }
        
        public static string Open {
            get {
                return ResourceManager.GetString("Open", resourceCulture);
            }
        }
        
        public static string open_task {
            get {
                return ResourceManager.GetString("open_task", resourceCulture);
            }
        }
        
        public static string open_tasks {
            get {
                return ResourceManager.GetString("open_tasks", resourceCulture);
            }
        }
        
        public static string Owner {
            get {
                return ResourceManager.GetString("Owner", resourceCulture);
            }
        }
        
        public static string Page_Admin_User_create_email_sent {
            get {
                return ResourceManager.GetString("Page_Admin_User_create_email_sent", resourceCulture);
            }
        }
        
        public static string Password_too_short {
            get {
                return ResourceManager.GetString("Password_too_short", resourceCulture);
            }
        }
        
        public static string Please_accept_EULA {
            get {
                return ResourceManager.GetString("Please_accept_EULA", resourceCulture);
            }
        }
        
        public static string Please_make_sure_that_you_have_mindview_installed {
            get {
                return ResourceManager.GetString("Please_make_sure_that_you_have_mindview_installed", resourceCulture);
            }
        }
        
        public static string Please_make_sure_the_passwords_are_identical {
            get {
                return ResourceManager.GetString("Please_make_sure_the_passwords_are_identical", resourceCulture);
            }
        }
        
        public static string Please_select_one_of_your_own_files {
            get {
                return ResourceManager.GetString("Please_select_one_of_your_own_files", resourceCulture);
            }
        }
        
        public static string Please_select_one_of_your_own_folders {
            get {
                return ResourceManager.GetString("Please_select_one_of_your_own_folders", resourceCulture);
            }
        }
        
        public static string Priority_must_be_a_number {
            get {
                return ResourceManager.GetString("Priority_must_be_a_number", resourceCulture);
            }
        }
        
        public static string Priority_must_be_larger_than_0 {
            get {
                return ResourceManager.GetString("Priority_must_be_larger_than_0", resourceCulture);
            }
        }
        
        public static string Read {
            get {
                return ResourceManager.GetString("Read", resourceCulture);
            }
        }
        
        public static string remove_users {
            get {
                return ResourceManager.GetString("remove_users", resourceCulture);
            }
        }
        
        public static string rename {
            get {
                return ResourceManager.GetString("rename", resourceCulture);
            }
        }
        
        public static string Send {
            get {
                return ResourceManager.GetString("Send", resourceCulture);
            }
        }
        
        public static string September {
            get {
                return ResourceManager.GetString("September", resourceCulture);
            }
        }
        
        public static string Share {
            get {
                return ResourceManager.GetString("Share", resourceCulture);
            }
        }
        
        public static string Shared {
            get {
                return ResourceManager.GetString("Shared", resourceCulture);
            }
        }
        
        public static string Shared_with_me {
            get {
                return ResourceManager.GetString("Shared_with_me", resourceCulture);
            }
        }
        
        public static string Sharing {
            get {
                return ResourceManager.GetString("Sharing", resourceCulture);
            }
        }
        
        public static string Sharing_updated {
            get {
                return ResourceManager.GetString("Sharing_updated", resourceCulture);
            }
        }
        
        public static string Success {
            get {
                return ResourceManager.GetString("Success", resourceCulture);
            }
        }
        
        public static string Task_changed {
            get {
                return ResourceManager.GetString("Task_changed", resourceCulture);
            }
        }
        
        public static string Terms_of_service {
            get {
                return ResourceManager.GetString("Terms_of_service", resourceCulture);
            }
        }
        
        public static string The_supplied_passwords_does_not_match {
            get {
                return ResourceManager.GetString("The_supplied_passwords_does_not_match", resourceCulture);
            }
        }
        
        public static string Their_sharing_will_be_overwritten_if_you_share_this_folder {
            get {
                return ResourceManager.GetString("Their_sharing_will_be_overwritten_if_you_share_this_folder", resourceCulture);
            }
        }
        
        public static string This_folder_contains_shared_items {
            get {
                return ResourceManager.GetString("This_folder_contains_shared_items", resourceCulture);
            }
        }
        
        public static string Total_size {
            get {
                return ResourceManager.GetString("Total_size", resourceCulture);
            }
        }
        
        public static string Upload_canceled {
            get {
                return ResourceManager.GetString("Upload_canceled", resourceCulture);
            }
        }
        
        public static string Upload_canceled_by_user {
            get {
                return ResourceManager.GetString("Upload_canceled_by_user", resourceCulture);
            }
        }
        
        public static string Uploading {
            get {
                return ResourceManager.GetString("Uploading", resourceCulture);
            }
        }
        
        public static string Uploading_file_of {
            get {
                return ResourceManager.GetString("Uploading_file_of", resourceCulture);
            }
        }
        
        public static string UsedOfTotalStorage {
            get {
                return ResourceManager.GetString("UsedOfTotalStorage", resourceCulture);
            }
        }
        
        public static string User {
            get {
                return ResourceManager.GetString("User", resourceCulture);
            }
        }
        
        public static string User_invited {
            get {
                return ResourceManager.GetString("User_invited", resourceCulture);
            }
        }
        
        public static string UserAdmin_Button_Reset_Password {
            get {
                return ResourceManager.GetString("UserAdmin_Button_Reset_Password", resourceCulture);
            }
        }
        
        public static string Users {
            get {
                return ResourceManager.GetString("Users", resourceCulture);
            }
        }
        
        public static string Warning {
            get {
                return ResourceManager.GetString("Warning", resourceCulture);
            }
        }
        
        public static string Write {
            get {
                return ResourceManager.GetString("Write", resourceCulture);
            }
        }
        
        public static string Write_a_message {
            get {
                return ResourceManager.GetString("Write_a_message", resourceCulture);
            }
        }
        
        public static string Wrong_login_please_wait {
            get {
                return ResourceManager.GetString("Wrong_login_please_wait", resourceCulture);
            }
        }
        
        public static string Yes {
            get {
                return ResourceManager.GetString("Yes", resourceCulture);
            }
        }
        
        public static string You_are_no_longer_logged_in {
            get {
                return ResourceManager.GetString("You_are_no_longer_logged_in", resourceCulture);
            }
        }
        
        public static string You_cannot_delete_yourself {
            get {
                return ResourceManager.GetString("You_cannot_delete_yourself", resourceCulture);
            }
        }
        
        public static string You_cant_delete_a_file_you_are_not_the_owner_of {
            get {
                return ResourceManager.GetString("You_cant_delete_a_file_you_are_not_the_owner_of", resourceCulture);
            }
        }
        
        public static string Your_file_was_shared {
            get {
                return ResourceManager.GetString("Your_file_was_shared", resourceCulture);
            }
        }
        
        public static string Your_folder_was_shared {
            get {
                return ResourceManager.GetString("Your_folder_was_shared", resourceCulture);
            }
        }
        
        public static string Your_settings_have_been_saved {
            get {
                return ResourceManager.GetString("Your_settings_have_been_saved", resourceCulture);
            }
        }
        
        public static string Your_subscription_has_been_cancelled {
            get {
                return ResourceManager.GetString("Your_subscription_has_been_cancelled", resourceCulture);
            }
        }
        
        public static string Your_subscription_was_activated {
            get {
                return ResourceManager.GetString("Your_subscription_was_activated", resourceCulture);
            }
        }
    }
}
