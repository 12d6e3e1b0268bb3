using System;
using System.Collections.Generic;

/// <summary>
/// Holds only migration data; nothing here opens a connection or checks which steps have already
/// been applied.
/// </summary>
internal class DatabaseUpdates
{

    /// <summary>
    /// Shared static map that is replaced with a freshly built dictionary on each getUpdates call.
    /// </summary>
    private static Dictionary<int, string[]> updateCommands;

    /// <summary>
    /// Builds a new dictionary on every call and returns it. Connect calls this repeatedly, both in
    /// its loop test and in each step, so the steps stay consistent only because the content built
    /// here never changes. A new migration must be added under the next free key, here 11.
    /// </summary>
    public static Dictionary<int, string[]> getUpdates()
    {
        updateCommands = new Dictionary<int, string[]>();


        // Step 1 rebuilds api_request_queue to add requestFailed. The INSERT leaves that column
        // out, so every copied row gets its default of 0. Ids are copied explicitly so that values
        // in parent_id still point at the same rows.
        updateCommands.Add(
            1, new String[] {
                "ALTER TABLE api_request_queue RENAME TO api_request_queue_old;",
            @"CREATE TABLE api_request_queue (
                    [id] INTEGER  NOT NULL PRIMARY KEY AUTOINCREMENT ,
                    [api_key] VARCHAR(255) NOT NULL,
                    [url] VARCHAR(255) NULL,
                    [request] TEXT NULL,
                    [created] DATETIME NULL,
                    [waitAction] BOOLEAN DEFAULT '0' NOT NULL,
                    [waitFiles] BOOLEAN DEFAULT '0' NOT NULL,
                    [requestFailed] BOOLEAN DEFAULT '0' NOT NULL,
                    [parent_id] INTEGER DEFAULT NULL,
                    [resource_id] INTEGER DEFAULT NULL
            );",
            @"INSERT INTO api_request_queue (id, api_key, url, request, created, waitAction, waitFiles, parent_id, resource_id)
                SELECT id, api_key, url, request, created, waitAction, waitFiles, parent_id, resource_id
                FROM api_request_queue_old;",
            "DROP TABLE api_request_queue_old;"
                }
        );

        // Step 2 only creates call_history, with no rename or copy. PopulateDatabase never creates
        // this table, so both new and existing databases first get it here.
        updateCommands.Add(
            2, new String[] {
            @"CREATE TABLE call_history (
            [id] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT ,
            [api_key] VARCHAR(255) NOT NULL ,
            [number] VARCHAR(30),
            [request_queue_item_id] INTEGER DEFAULT NULL,
            [contact] TEXT,
            [campaign] TEXT,
            [incoming] BOOL NOT NULL  DEFAULT (0) ,
            [answered] BOOL NOT NULL  DEFAULT (0) ,
            [completed] BOOL NOT NULL  DEFAULT (0) ,
            [outcome] INTEGER DEFAULT NULL ,
            [sale_json] TEXT DEFAULT NULL ,    
            [datetime_start] TEXT DEFAULT NULL ,
            [datetime_end] TEXT DEFAULT NULL )"
            }
);

        // Step 3 adds the notes column to call_history; copied rows have NULL notes.
        updateCommands.Add(
            3, new String[] {
            "ALTER TABLE call_history RENAME TO call_history_old;",
            @"CREATE TABLE call_history (
            [id] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT ,
            [api_key] VARCHAR(255) NOT NULL ,
            [number] VARCHAR(30),
            [request_queue_item_id] INTEGER DEFAULT NULL,
            [contact] TEXT,
            [campaign] TEXT,
            [notes] TEXT,
            [incoming] BOOL NOT NULL  DEFAULT (0) ,
            [answered] BOOL NOT NULL  DEFAULT (0) ,
            [completed] BOOL NOT NULL  DEFAULT (0) ,
            [outcome] INTEGER DEFAULT NULL ,
            [sale_json] TEXT DEFAULT NULL ,    
            [datetime_start] TEXT DEFAULT NULL ,
            [datetime_end] TEXT DEFAULT NULL
            );",
            @"INSERT INTO call_history (id, api_key, number, request_queue_item_id, contact, campaign, incoming, answered, completed, outcome, sale_json, datetime_start, datetime_end)
                SELECT id, api_key, number, request_queue_item_id, contact, campaign, incoming, answered, completed, outcome, sale_json, datetime_start, datetime_end
                FROM call_history_old;",
            "DROP TABLE call_history_old;"
                }
);

        // Step 4 adds saved_call_id and replaces sale_json with outcome_json. The SELECT reads
        // sale_json into the outcome_json position of the INSERT, so stored values carry over
        // under the new name. saved_call_id is NULL for the copied rows.
        updateCommands.Add(
            4, new String[] {
            "ALTER TABLE call_history RENAME TO call_history_old;",
            @"CREATE TABLE call_history (
            [id] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT ,
            [api_key] VARCHAR(255) NOT NULL ,
            [number] VARCHAR(30),
            [request_queue_item_id] INTEGER DEFAULT NULL,
            [contact] TEXT,
            [campaign] TEXT,
            [notes] TEXT,
            [incoming] BOOL NOT NULL  DEFAULT (0) ,
            [answered] BOOL NOT NULL  DEFAULT (0) ,
            [completed] BOOL NOT NULL  DEFAULT (0) ,
            [saved_call_id] INTEGER DEFAULT NULL ,
            [outcome] INTEGER DEFAULT NULL ,
            [outcome_json] TEXT DEFAULT NULL ,    
            [datetime_start] TEXT DEFAULT NULL ,
            [datetime_end] TEXT DEFAULT NULL
            );",
            @"INSERT INTO call_history (id, api_key, number, request_queue_item_id, contact, campaign, notes, incoming, answered, completed, outcome, outcome_json, datetime_start, datetime_end)
                SELECT id, api_key, number, request_queue_item_id, contact, campaign, notes, incoming, answered, completed, outcome, sale_json, datetime_start, datetime_end
                FROM call_history_old;",
            "DROP TABLE call_history_old;"
                }
);

        // Step 5 adds task_id to call_history and copies saved_call_id from step 4; task_id is
        // NULL for copied rows.
        updateCommands.Add(
            5, new String[] {
            "ALTER TABLE call_history RENAME TO call_history_old;",
            @"CREATE TABLE call_history (
            [id] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT ,
            [api_key] VARCHAR(255) NOT NULL ,
            [number] VARCHAR(30),
            [request_queue_item_id] INTEGER DEFAULT NULL,
            [contact] TEXT,
            [campaign] TEXT,
            [notes] TEXT,
            [incoming] BOOL NOT NULL  DEFAULT (0) ,
            [answered] BOOL NOT NULL  DEFAULT (0) ,
            [completed] BOOL NOT NULL  DEFAULT (0) ,
            [saved_call_id] INTEGER DEFAULT NULL ,
            [task_id] INTEGER DEFAULT NULL,
            [outcome] INTEGER DEFAULT NULL ,
            [outcome_json] TEXT DEFAULT NULL ,    
            [datetime_start] TEXT DEFAULT NULL ,
            [datetime_end] TEXT DEFAULT NULL
            );",
            @"INSERT INTO call_history (id, api_key, number, request_queue_item_id, contact, campaign, notes, incoming, answered, completed, saved_call_id, outcome, outcome_json, datetime_start, datetime_end)
                SELECT id, api_key, number, request_queue_item_id, contact, campaign, notes, incoming, answered, completed, saved_call_id, outcome, outcome_json, datetime_start, datetime_end
                FROM call_history_old;",
            "DROP TABLE call_history_old;"
                }
);

        // Step 6 rebuilds campaigns with an updated column, left NULL for copied rows. The table
        // has no primary key, so duplicate id values are not rejected.
        updateCommands.Add(
            6, new String[] {
            @"ALTER TABLE campaigns RENAME TO campaigns_old;",
            @"CREATE TABLE campaigns (
                [id] INTEGER  NOT NULL,
                [api_key] VARCHAR(255) NOT NULL,
                [json] TEXT NULL,
                [updated] TEXT NULL
            );",
            @"INSERT INTO campaigns (id, api_key, json)
                SELECT id, api_key, json
                FROM campaigns_old;",
            "DROP TABLE campaigns_old;"
                }
);

        // Step 7 adds tasks_updated. The copy lists only id, api_key and json, so after this step
        // both updated and tasks_updated are NULL on every existing row.
        updateCommands.Add(
            7, new String[] {
            @"ALTER TABLE campaigns RENAME TO campaigns_old;",
            @"CREATE TABLE campaigns (
                [id] INTEGER  NOT NULL,
                [api_key] VARCHAR(255) NOT NULL,
                [json] TEXT NULL,
                [updated] TEXT NULL,
                [tasks_updated] TEXT NULL
            );",
            @"INSERT INTO campaigns (id, api_key, json)
                SELECT id, api_key, json
                FROM campaigns_old;",
            "DROP TABLE campaigns_old;"
                }
);

        // Step 8 renames the tasks id column to task_id and drops its primary key. The SELECT maps
        // the old id into task_id. call_list_id is not copied and becomes NULL.
        updateCommands.Add(
            8, new String[] {
            @"ALTER TABLE tasks RENAME TO tasks_old;",
            @"CREATE TABLE [tasks] (
                [task_id] INTEGER  NOT NULL,
                [call_list_id] INTEGER DEFAULT NULL,
                [api_key] VARCHAR(255) NOT NULL,
                [campaign_id] INTEGER  NOT NULL,
                [json] TEXT NULL,
                [json_response] TEXT NULL
            );",
            @"INSERT INTO tasks (task_id, api_key, campaign_id, json, json_response)
                SELECT id, api_key, campaign_id, json, json_response
                FROM tasks_old;",
            "DROP TABLE tasks_old;"
                }
);

        // Step 9 adds vektori_status to api_request_queue. This copy does include requestFailed,
        // which step 1 introduced.
        updateCommands.Add(
            9, new String[] {
            "ALTER TABLE api_request_queue RENAME TO api_request_queue_old;",
            @"CREATE TABLE api_request_queue (
                    [id] INTEGER  NOT NULL PRIMARY KEY AUTOINCREMENT ,
                    [api_key] VARCHAR(255) NOT NULL,
                    [url] VARCHAR(255) NULL,
                    [request] TEXT NULL,
                    [created] DATETIME NULL,
                    [waitAction] BOOLEAN DEFAULT '0' NOT NULL,
                    [waitFiles] BOOLEAN DEFAULT '0' NOT NULL,
                    [requestFailed] BOOLEAN DEFAULT '0' NOT NULL,
                    [parent_id] INTEGER DEFAULT NULL,
                    [resource_id] INTEGER DEFAULT NULL,
                    [vektori_status] VARCHAR(255) NULL
            );",
            @"INSERT INTO api_request_queue (id, api_key, url, request, created, waitAction, waitFiles, requestFailed, parent_id, resource_id)
                SELECT id, api_key, url, request, created, waitAction, waitFiles, requestFailed, parent_id, resource_id
                FROM api_request_queue_old;",
            "DROP TABLE api_request_queue_old;"
                }
);

        // Step 10 adds vektori_call_id to call_history; it is NULL for copied rows, and every
        // other column from step 5 is carried over.
        updateCommands.Add(
            10, new String[] {
            "ALTER TABLE call_history RENAME TO call_history_old;",
            @"CREATE TABLE call_history (
            [id] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT ,
            [api_key] VARCHAR(255) NOT NULL ,
            [number] VARCHAR(30),
            [request_queue_item_id] INTEGER DEFAULT NULL,
            [contact] TEXT,
            [campaign] TEXT,
            [notes] TEXT,
            [incoming] BOOL NOT NULL  DEFAULT (0) ,
            [answered] BOOL NOT NULL  DEFAULT (0) ,
            [completed] BOOL NOT NULL  DEFAULT (0) ,
            [saved_call_id] INTEGER DEFAULT NULL ,
            [vektori_call_id] INTEGER DEFAULT NULL ,
            [task_id] INTEGER DEFAULT NULL,
            [outcome] INTEGER DEFAULT NULL ,
            [outcome_json] TEXT DEFAULT NULL ,    
            [datetime_start] TEXT DEFAULT NULL ,
            [datetime_end] TEXT DEFAULT NULL
            );",
            @"INSERT INTO call_history (id, api_key, number, request_queue_item_id, contact, campaign, notes, incoming, answered, completed, saved_call_id, task_id, outcome, outcome_json, datetime_start, datetime_end)
                SELECT id, api_key, number, request_queue_item_id, contact, campaign, notes, incoming, answered, completed, saved_call_id, task_id, outcome, outcome_json, datetime_start, datetime_end
                FROM call_history_old;",
            "DROP TABLE call_history_old;"
                }
);
        // Returns the same dictionary instance that was just stored in the static field.
        return DatabaseUpdates.updateCommands;
    }
}
