/*
 * Reads a user-to-group list from SQL Server and mirrors it onto a Tableau site through
 * tableau_controller, returning a text log of each step. The constructor stores a settings table.
 * getSQLUsers reads every setting by column position from that table's first row: the controller's
 * connection values, the SQL server and database, a stored query, and a flag that decides whether
 * Tableau is changed or the run only writes the log. Rows are handled in reader order, and a group
 * is created each time its name differs from the previous row's.
 */
#region Usings
using System;
using System.Collections;
using System.Data;
using System.Timers;
using System.Data.SqlClient;
using tableauREST9_v1;
#endregion

namespace SQL_Sync_Core
{
    public class sync_core
    {
        //Load vars
        DataTable userList = new DataTable();
        /// <summary>
        /// Replaced by the constructor. getSQLUsers reads Rows[0] outside any try block, so a table
        /// with no rows makes that call throw.
        /// </summary>
        DataTable app_settings = new DataTable();
        int in_setup = 1;

        //Tableau Environment
        string ts_token = "";
        string ts_site = "";
        string ts_user = "";

        //Connection settings
        string my_ts_url = "";
        string my_ts_user = "";
        string my_ts_pass = "";
        string my_tc_loc = "";
        string my_okta_url = "";
        string my_okta_token = "";
        string my_okta_appid = "";

        //Whitelist for sync
        ArrayList white_list = new ArrayList();

        //sync_core(Fresh Load)
        /// <summary>
        /// Start a new Sync Core
        /// </summary>
        /// <param name="app_dir"></param>
        /// <param name="app_settings_first"></param>
        public sync_core(string app_dir, DataTable app_settings_first)
        {
            app_settings = app_settings_first;
        }

        //--------------------------------Core Functions---------------------------------//
        //getSQLUsers
        /// <summary>
        /// Reaches out to the SQL Server and pulls all the groups/users for sync
        /// </summary>
        public String getSQLUsers()
        {
            String cur_user_list = "";
            String cur_group = "";
            String log = "";
            //Load Tableau settings
            tableau_controller tc = new tableau_controller(app_settings.Rows[0].Field<string>(0), app_settings.Rows[0].Field<string>(6), app_settings.Rows[0].Field<string>(1), app_settings.Rows[0].Field<string>(2));
            //Create SQL Connection string
            var connectionStringBuilder = new SqlConnectionStringBuilder();
            // Integrated security means the query runs under the process's Windows account. The
            // server name in column 10 is also quoted in the connection error log.
            connectionStringBuilder.DataSource = app_settings.Rows[0].Field<string>(10);
            connectionStringBuilder.InitialCatalog = app_settings.Rows[0].Field<string>(9);
            connectionStringBuilder.IntegratedSecurity = true;
            string connectionString = connectionStringBuilder.ToString();
            //Load SQL Query
            String sqlQuery = app_settings.Rows[0].Field<string>(17).Replace("**--||--**", ",").Replace("**-|-**", "\r").Replace("*-|-*", "\n");
            //Reach SQL Server, get dataset
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                using (SqlCommand command = connection.CreateCommand())
                {
                    // sqlQuery comes from column 17, where commas and line breaks are stored as
                    // tokens. "**-|-**" becomes \r before "*-|-*" becomes \n, because the shorter
                    // token lies inside the longer one and would otherwise split it.
                    command.CommandText = sqlQuery;
                    try
                    {
                        // A failure while opening, querying or reading a missing column goes to
                        // the outer catch. That catch assigns the log instead of appending to it,
                        // so only the error line is returned.
                        connection.Open();
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string this_user = reader["user_name"].ToString();
                                String group = reader["group_name"].ToString();
                                // Relies on rows arriving grouped by group name. For rows
                                // (A,u1),(A,u2),(B,u3): u1 starts A with a header and group
                                // creation, u2 only joins A, and u3 starts B. cur_group begins
                                // empty, so the first row takes the else branch unless its group
                                // name is empty.
                                if (group.Equals(cur_group))
                                {
                                    log += "      USER [Add/Update]: " + this_user + "\r\n";
                                    // Only the value "0" in column 8 makes the Tableau calls. Each
                                    // user is added to the site as INTERACTOR and then placed in
                                    // the group.
                                    if (app_settings.Rows[0].Field<string>(8) == "0")
                                    {
                                        // A failure for one user is logged, and the loop carries
                                        // on with the next row.
                                        try
                                        {
                                            String this_group_id = tc.tsGetGroupIdByName(group);
                                            String this_user_id = tc.tsAddUserToSite(this_user, "INTERACTOR");
                                            tc.tsAddUserToGroup(this_group_id, this_user_id);
                                        }
                                        catch (Exception ex)
                                        {
                                            log += "--ERROR-- " + this_user + ": " + ex.Message + "\r\n";
                                        }
                                    }
                                    cur_user_list += this_user + ",";
                                }
                                else
                                {
                                    log += "************\r\n";
                                    log += "GROUP [Add/Update]: " + group + "\r\n";
                                    log += "      USER [Add/Update]: " + this_user + "\r\n";
                                    if (app_settings.Rows[0].Field<string>(8) == "0")
                                    {
                                        try
                                        {
                                            // Creates the group before looking up its id by name
                                            // for the membership call.
                                            tc.tsAddGroup(group);
                                            String this_group_id = tc.tsGetGroupIdByName(group);
                                            String this_user_id = tc.tsAddUserToSite(this_user, "INTERACTOR");
                                            tc.tsAddUserToGroup(this_group_id, this_user_id);
                                        }
                                        catch (Exception ex)
                                        {
                                            log += "--ERROR-- " + this_user + ": " + ex.Message + "\r\n";
                                        }
                                    }
                                    cur_user_list += this_user + ",";
                                }
                                cur_group = group;    
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log = "ERROR: Failed to connect to SQL Server: " + app_settings.Rows[0].Field<string>(10) + " (" + ex.Message.ToString() + ")\r\n";
                    }
                }
            }
            return log;
        }
    }
}
