// Stand-in for COSystemLib.DataSource of the maker's framework library (not available), and with
// it for SQL Server, which can't be had here: each call runs its T-SQL on the PostgreSQL server
// that the environment variable EXAM_DB (an Npgsql connection string) points at, in one
// transaction that is committed on success and rolled back on any error (TSqlRunner.cs).
using System;
using System.Data;
using COSystemLib.Base;
using Npgsql;

namespace COSystemLib
{
    public static class DataSource
    {
        private static bool prepared;

        /// <summary>Runs a batch; the caller's table gets its first result set.</summary>
        public static ReturnCode Query(string sql, ParameterList pl, DataTable dt)
        {
            return Run(runner => runner.RunBatches(sql, pl, dt));
        }

        public static ReturnCode Execute(string sql)
        {
            return Execute(sql, null);
        }

        public static ReturnCode Execute(string sql, ParameterList pl)
        {
            return Run(runner => runner.RunBatches(sql, pl, null));
        }

        /// <summary>Calls a stored procedure; Code is its RETURN value.</summary>
        public static ReturnCode RunProc(string procName, ParameterList pl)
        {
            return Run(runner => runner.RunProc(procName, pl));
        }

        private static ReturnCode Run(Func<TSqlRunner, int> work)
        {
            ReturnCode rc = new ReturnCode();
            try
            {
                using (NpgsqlConnection conn = new NpgsqlConnection(Environment.GetEnvironmentVariable("EXAM_DB")))
                {
                    conn.Open();
                    if (!prepared)
                    {
                        Prepare(conn);
                        prepared = true;
                    }
                    using (NpgsqlTransaction tx = conn.BeginTransaction())
                    {
                        rc.Code = work(new TSqlRunner(conn, tx));
                        tx.Commit();
                    }
                }
            }
            catch (Exception ex)
            {
                rc.Code = -1;
                rc.Summary = ex.Message;
            }
            return rc;
        }

        /// <summary>What SQL Server has and PostgreSQL lacks: its functions, string "+", and a
        /// place where stored procedures are kept.</summary>
        private static void Prepare(NpgsqlConnection conn)
        {
            const string sql = @"
create or replace function getdate() returns timestamp language sql stable as 'select localtimestamp';
create or replace function datediff(unit text, a timestamp, b timestamp) returns int language sql immutable as
$$ select case when lower(unit) in ('year','yy','yyyy') then extract(year from b)::int - extract(year from a)::int
               else b::date - a::date end $$;
create or replace function charindex(sought text, within text) returns int language sql immutable as 'select strpos(within, sought)';
do $$ begin create operator + (leftarg = text, rightarg = text, function = textcat);
exception when duplicate_function then null; end $$;
create table if not exists tsql_procedure(name text primary key, source text not null);";
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, conn))
            {
                cmd.ExecuteNonQuery();
            }
        }
    }
}
