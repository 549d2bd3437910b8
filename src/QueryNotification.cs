/*
 * Wraps SQL Server query notifications for one select statement. The constructor restarts the
 * notification listener for the connection string, then Reset runs the select with a new
 * SqlDependency attached. When the server signals a change, OnChangeHandler passes the event args
 * to OnChange subscribers, unhooks itself from the used dependency and calls Reset to subscribe
 * again, unless the notification reports Invalid. Dispose sets m_IsDisposed, which stops both
 * forwarding and re-subscribing, then stops the listener.
 */
using System;
using System.Data.SqlClient;

namespace Callabex.SqlServerDependency
{
    public class QueryNotification : IDisposable
    {
        /* 
        Some Notes:
        - By default, SQLDependency will use the connection string for the database containing the executed SQLCommand.

        - SQLDependency requires the SQL Service Broker:
        ALTER DATABASE YourDb SET ENABLE_BROKER;
        
        - Security:
        SQLDependency requires SEND and SUBSCRIBE permissions on a queue, subscriptions will be created by SQLDependency. 
        can use sql command: 
        GRANT SUBSCRIBE QUERY NOTIFICATIONS TO [YourUser]
        
        - Makes a single round trip to the database.

        - Only one OnChangeHandler instance is added per SqlCommand trip. So if the command object is executed more than once, a dependency causes use of the original
        query plan for that command.

        - To specify a particular database for the SqlCommand, specify during Start, or during construction of the SqlDependancy.

        - When the notification callback occurs, re-subscription is the responsibility of the application.

        */

        private readonly String m_ConnectionString;
        private readonly String m_SqlSelect;
        /// <summary>
        /// Written by Dispose and read in the notification callback, which can run on a different
        /// thread from the caller.
        /// </summary>
        private volatile bool m_IsDisposed;

        public event OnChangeEventHandler OnChange;


        public QueryNotification(String ConnectionString, String SqlSelect)
        {
            this.m_ConnectionString = ConnectionString;
            this.m_SqlSelect = SqlSelect;

            //Close all indicators
            SqlDependency.Stop(this.m_ConnectionString);

            //Run this task in background and open a sql-dependency connection
            SqlDependency.Start(this.m_ConnectionString);

            //Start task
            this.Reset();
        }

        /// <summary>
        /// A SqlDependency fires at most once, so each call binds a new one to a new command.
        /// Executing the command registers the subscription, which stays active after the
        /// connection and command are disposed.
        /// </summary>
        private void Reset()
        {
            using (SqlConnection Conn = new SqlConnection(this.m_ConnectionString))
            using (SqlCommand Cmd = new SqlCommand(this.m_SqlSelect, Conn))
            {   //They are closed automatically after using

                // Once disposed, no new subscription is registered, so the notification chain ends
                // here.
                if (this.m_IsDisposed)
                {   //Do no more task
                    return;
                }

                //SqlDependency run once manner. it must not in 'using'
                SqlDependency Dep = new SqlDependency(Cmd);

                //Set Event for task end
                Dep.OnChange += this.OnChangeHandler;

                //Open connection
                Conn.Open();

                //Execute task and immediately return
                Cmd.ExecuteNonQuery();
            }
        }

        private void OnChangeHandler(Object sender, SqlNotificationEventArgs e)
        {
            //Notify subscribers
            if (this.OnChange != null && !this.m_IsDisposed)
            {
                this.OnChange(this, e);
            }

            //For next notification
            SqlDependency dependency = sender as SqlDependency;
            if (dependency != null)
            {
                // The used dependency will not fire again, so unhooking only drops its reference
                // to this instance.
                dependency.OnChange -= this.OnChangeHandler;
            }

            //We need to request against the database again
            //https://msdn.microsoft.com/en-us/library/62xk7953(v=vs.110).aspx
            if (e.Info == SqlNotificationInfo.Invalid)
            {
                // Invalid means the query cannot be registered for notification, so running it
                // again would only produce another Invalid notification.
                return;
            }

            //For next notification
            this.Reset();
        }


        public virtual void Dispose()
        {
            // Repeated calls return early, so Stop runs once per instance.
            if (this.m_IsDisposed)
            {
                return;
            }
            this.m_IsDisposed = true;

            //Close all indicators
            SqlDependency.Stop(this.m_ConnectionString);
        }
    }
}
