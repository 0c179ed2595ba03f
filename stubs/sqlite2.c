/*
 * STAND-IN for the SQLite 2 native library (SQLiteDll64.dll) that src/SQLiteAPI.cs calls.
 * No SQLite 2 library is served here, so this file gives the five functions that the
 * project calls (sqlite_open, sqlite_close, sqlite_exec, sqlite_get_table,
 * sqlite_free_table), written from their callers, and hands the SQL to the machine's
 * libsqlite3. It reads no genuine SQLite 2 file: a database is kept in a file that
 * begins with the SQLite 2 header line, followed by a libsqlite3 image (loaded with
 * sqlite3_deserialize on open, written back with sqlite3_serialize on close).
 * A file holding just the header line is an empty database.
 *
 * Error messages: the callers declare `out string[] error`, so *error receives a
 * malloc'd array whose first element is the malloc'd message (the marshaller frees both).
 */
#include <sqlite3.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define HEADER "** This file contains an SQLite 2.1 database **"

typedef struct
{
	sqlite3 *db;
	char *path;
} sqlite;

static void set_error(char ***error, const char *msg)
{
	char **list;
	if (error == NULL)
		return;
	*error = NULL;
	if (msg == NULL)
		return;
	list = malloc(sizeof(char *));
	list[0] = strdup(msg);
	*error = list;
}

static unsigned char *read_file(const char *path, long *size)
{
	FILE *f = fopen(path, "rb");
	unsigned char *buf;
	if (f == NULL)
		return NULL;
	fseek(f, 0, SEEK_END);
	*size = ftell(f);
	fseek(f, 0, SEEK_SET);
	buf = malloc(*size + 1);
	*size = (long)fread(buf, 1, *size, f);
	fclose(f);
	return buf;
}

sqlite *sqlite_open(const char *filename, int mode, char ***error)
{
	long size = 0, skip = strlen(HEADER);
	unsigned char *file, *image;
	sqlite *handle;
	sqlite3 *db;
	(void)mode;

	set_error(error, NULL);
	file = read_file(filename, &size);
	if (file == NULL)
	{
		FILE *f = fopen(filename, "wb");
		if (f == NULL)
		{
			set_error(error, "unable to open database file");
			return NULL;
		}
		fputs(HEADER "\n", f);
		fclose(f);
		file = (unsigned char *)strdup(HEADER);
		size = skip;
	}
	if (size < skip || memcmp(file, HEADER, skip) != 0)
	{
		free(file);
		set_error(error, "file is encrypted or is not a database");
		return NULL;
	}
	if (size > skip && file[skip] == '\n')
		skip++;

	if (sqlite3_open(":memory:", &db) != SQLITE_OK)
	{
		free(file);
		set_error(error, sqlite3_errmsg(db));
		sqlite3_close(db);
		return NULL;
	}
	if (size > skip)
	{
		image = sqlite3_malloc64(size - skip);
		memcpy(image, file + skip, size - skip);
		if (sqlite3_deserialize(db, "main", image, size - skip, size - skip,
				SQLITE_DESERIALIZE_FREEONCLOSE | SQLITE_DESERIALIZE_RESIZEABLE) != SQLITE_OK)
		{
			free(file);
			set_error(error, sqlite3_errmsg(db));
			sqlite3_close(db);
			return NULL;
		}
	}
	free(file);

	handle = malloc(sizeof(sqlite));
	handle->db = db;
	handle->path = strdup(filename);
	return handle;
}

void sqlite_close(sqlite *handle)
{
	sqlite3_int64 size = 0;
	unsigned char *image;
	FILE *f;
	if (handle == NULL)
		return;
	if (!sqlite3_get_autocommit(handle->db))
		sqlite3_exec(handle->db, "rollback", NULL, NULL, NULL);
	image = sqlite3_serialize(handle->db, "main", &size, 0);
	f = fopen(handle->path, "wb");
	if (f != NULL)
	{
		fputs(HEADER "\n", f);
		if (image != NULL)
			fwrite(image, 1, (size_t)size, f);
		fclose(f);
	}
	sqlite3_free(image);
	sqlite3_close(handle->db);
	free(handle->path);
	free(handle);
}

int sqlite_exec(sqlite *handle, const char *sql, sqlite3_callback callback, void *arg, char ***error)
{
	char *msg = NULL;
	int code = sqlite3_exec(handle->db, sql, callback, arg, &msg);
	set_error(error, msg);
	sqlite3_free(msg);
	return code;
}

int sqlite_get_table(sqlite *handle, const char *sql, char ***result, int *nrow, int *ncolumn, char ***error)
{
	char *msg = NULL;
	int code = sqlite3_get_table(handle->db, sql, result, nrow, ncolumn, &msg);
	set_error(error, msg);
	sqlite3_free(msg);
	return code;
}

void sqlite_free_table(char **result)
{
	sqlite3_free_table(result);
}
