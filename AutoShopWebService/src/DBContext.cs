using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Web;
using log4net;

namespace AutoShopWebService
{
    /// <summary>
    /// A proxy created DBContext class will cause problems because proxy classes aren't serializable
    /// </summary>
    public class DBContext {
        /// <summary>
        /// Each database has its own connection and transaction. A null transaction means that
        /// database takes no part in Commit or the automatic rollback.
        /// </summary>
        private static readonly ILog log = Logger.GetLog(typeof (DBContext));
        public OleDbConnection PremConn;
        public OleDbTransaction PremTrans;
        public OleDbConnection ShopConn;
        public OleDbTransaction ShopTrans;
        public OleDbConnection WOConn;
        public OleDbTransaction WOTrans;
        public OleDbConnection AutoConn;
        public OleDbTransaction AutoTrans;

        /// <summary>
        /// Statements that undo work on a database whose transaction is null. WO has no list, so
        /// work there can only be undone by its own transaction.
        /// </summary>
        public List<OleDbCommand> PremRollbackCommands;
        public List<OleDbCommand> ShopRollbackCommands;
        public List<OleDbCommand> AutoRollbackCommands;

        /// <summary>
        /// Used when no local transaction is started and the connections are shared
        /// </summary>
        /// <param name="premConn"></param>
        /// <param name="woConn"></param>
        /// <param name="shopConn"></param>
        /// <param name="autoConn"></param>
        public DBContext(OleDbConnection premConn, OleDbTransaction premTrans, OleDbConnection woConn, OleDbTransaction woTrans, OleDbConnection shopConn, OleDbTransaction shopTrans, OleDbConnection autoConn, OleDbTransaction autoTrans)
        {
            PremConn = premConn;
            PremTrans = premTrans;

            WOConn = woConn;
            WOTrans = woTrans;

            ShopConn = shopConn;
            ShopTrans = shopTrans;

            AutoConn = autoConn;
            AutoTrans = autoTrans;
            
            PremRollbackCommands = new List<OleDbCommand>();
            ShopRollbackCommands = new List<OleDbCommand>();
            AutoRollbackCommands = new List<OleDbCommand>();
        }


        /// <summary>
        /// Only the Auto members are set here. The Prem and Shop lists stay null, which DoRollback
        /// allows, and Commit and Rollback skip the other databases.
        /// </summary>
        public DBContext(OleDbConnection autoConn, OleDbTransaction autoTrans)
        {
            AutoConn = autoConn;
            AutoTrans = autoTrans;

            AutoRollbackCommands = new List<OleDbCommand>();
        }

        /// <summary>
        /// Commits happen one at a time with no shared coordinator. If a later commit throws, the
        /// earlier ones stay committed and the rest stay open.
        /// </summary>
        internal void Commit()
        {
            if (ShopTrans != null)
                ShopTrans.Commit();
            if (AutoTrans != null)
                AutoTrans.Commit();
            if (PremTrans != null)
                PremTrans.Commit();
            if (WOTrans != null)
                WOTrans.Commit();
        }

        /// <summary>
        /// During a rollback, we must take care to roll back in reverse order (to remove stuff that's referenced)
        /// </summary>
        internal void Rollback()
        {
            // Roll back (some or) all of the transactions
            DoRollback(WOTrans, null, null, "WO");
            // Order runs WO, Prem, Shop, Auto. This is the reverse of the reference order, so rows
            // that point at others are removed first.
            DoRollback(PremTrans, PremConn, PremRollbackCommands, "Prem");
            DoRollback(ShopTrans, ShopConn, ShopRollbackCommands, "Shop");
            DoRollback(AutoTrans, AutoConn, AutoRollbackCommands, "Auto");
        }

        /// <summary>
        /// Rollback a single transaction.  If you're calling out to a service that can't
        /// automatically rollback a transaction, add the rollback sql statements below, then call rollback.
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="conn"></param>
        /// <param name="rollbackCommands"></param>
        /// <param name="name"></param>
        private void DoRollback(OleDbTransaction trans, OleDbConnection conn, List<OleDbCommand> rollbackCommands, String name)
        {
            // A transaction's Connection is null once it has been committed or rolled back. That
            // case falls through to the manual commands, even when a transaction was passed in.
            if (trans != null && trans.Connection != null)
            {
                try
                {
                    // A failure is only logged, so the remaining databases still get rolled back.
                    trans.Rollback();
                }
                catch (Exception ex)
                {
                    log.Error("Auto rollback failed for [" + name + "]. Attempting to continue." + ex.Message + ex.StackTrace);
                }
            }
            else if (rollbackCommands != null && rollbackCommands.Count > 0)
            {
                // This will probably cause pain with the foreign key constraints
                DoManualRollBack(conn, rollbackCommands);
            }
        }

        /// <summary>
        /// Called only when a rollback is needed
        /// </summary>
        /// <param name="conn"></param>
        /// <param name="rollbackCommands"></param>
        private void DoManualRollBack(OleDbConnection conn, List<OleDbCommand> rollbackCommands)
        {
            // With no connection, the queued commands are not run or disposed.
            if (conn == null)
                return;

            foreach (OleDbCommand cmd in rollbackCommands)
            {
                // Each command is disposed after it runs, so a list can be replayed only once.
                using (cmd)
                {
                    try
                    {
                        // The command is bound to the connection only now. No transaction is set,
                        // so each statement takes effect on its own.
                        cmd.Connection = conn;
                        cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        log.Error("Manual rollback failed for [" + cmd.CommandText + "]. Attempting to continue." + ex.Message + ex.StackTrace);
                    }
                }
            }
        }
    }
}
