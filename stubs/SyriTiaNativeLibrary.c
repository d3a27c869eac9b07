/*
 * Stand-in for SyriTiaNativeLibrary, the outside native event tracer that can't be had here.
 * It exports, cdecl, the entry points that Garlanix.EventTracing.Shim.EventTracing declares, and
 * does their work for real: one instance per process with a log file in its log directory, a
 * tracing switch, saved events kept in order and read back as one JSON array, and each saved event
 * appended to the log file as one line while log writing is on. Booleans are 4-byte ints and
 * strings are UTF-8. A failed call returns a negative status, the numbers of TraceEventStatuses.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define STATUS_SUCCESS 0
#define STATUS_INSTANCE_NOT_CREATED -1
#define STATUS_BUFFER_TOO_SMALL -2
#define STATUS_INVALID_ARGUMENT -3
#define STATUS_OUT_OF_MEMORY -4

#define LOG_FILE_NAME "events.log"

typedef struct
{
    FILE *log;
    int tracing;
    int log_writing;
    char **events;
    int count;
    int capacity;
} tracer;

static tracer *instance = NULL;

void CreateInstance(const char *log_directory, int enable_at_start, int store_to_log)
{
    if (instance != NULL || log_directory == NULL)
    {
        return;
    }

    size_t length = strlen(log_directory) + sizeof(LOG_FILE_NAME) + 1;
    char *path = malloc(length);
    tracer *created = calloc(1, sizeof(tracer));
    if (path != NULL && created != NULL)
    {
        snprintf(path, length, "%s/%s", log_directory, LOG_FILE_NAME);
        created->log = fopen(path, "a");
    }

    free(path);
    if (created == NULL || created->log == NULL)
    {
        free(created);
        return;
    }

    created->tracing = enable_at_start != 0;
    created->log_writing = store_to_log != 0;
    instance = created;
}

int ClearEvents(void)
{
    if (instance == NULL)
    {
        return STATUS_INSTANCE_NOT_CREATED;
    }

    for (int i = 0; i < instance->count; i++)
    {
        free(instance->events[i]);
    }

    instance->count = 0;
    return STATUS_SUCCESS;
}

void DestroyInstance(void)
{
    if (instance == NULL)
    {
        return;
    }

    ClearEvents();
    free(instance->events);
    fclose(instance->log);
    free(instance);
    instance = NULL;
}

int IsInstanceCreated(void)
{
    return instance != NULL;
}

static int set_log_writing(int on)
{
    if (instance == NULL)
    {
        return STATUS_INSTANCE_NOT_CREATED;
    }

    instance->log_writing = on;
    return STATUS_SUCCESS;
}

int StartLogWriting(void)
{
    return set_log_writing(1);
}

int StopLogWriting(void)
{
    return set_log_writing(0);
}

int EnableTracing(int enable)
{
    if (instance == NULL)
    {
        return STATUS_INSTANCE_NOT_CREATED;
    }

    instance->tracing = enable != 0;
    return STATUS_SUCCESS;
}

int IsTracingEnabled(void)
{
    return instance == NULL ? STATUS_INSTANCE_NOT_CREATED : instance->tracing;
}

/* Saves the event, which it takes over, and appends it to the log while log writing is on. */
static int save_event(char *event)
{
    if (event == NULL)
    {
        return STATUS_OUT_OF_MEMORY;
    }

    if (instance->count == instance->capacity)
    {
        int capacity = instance->capacity == 0 ? 16 : instance->capacity * 2;
        char **events = realloc(instance->events, capacity * sizeof(char *));
        if (events == NULL)
        {
            free(event);
            return STATUS_OUT_OF_MEMORY;
        }

        instance->events = events;
        instance->capacity = capacity;
    }

    instance->events[instance->count++] = event;
    if (instance->log_writing)
    {
        fprintf(instance->log, "%s\n", event);
        fflush(instance->log);
    }

    return STATUS_SUCCESS;
}

int AddEventString(const char *event_json)
{
    if (instance == NULL)
    {
        return STATUS_INSTANCE_NOT_CREATED;
    }

    if (event_json == NULL)
    {
        return STATUS_INVALID_ARGUMENT;
    }

    return instance->tracing ? save_event(strdup(event_json)) : STATUS_SUCCESS;
}

/* Saves {"eventName": "<name>","eventType": <type>,"eventId": <id>}, with the name escaped. */
int AddEvent(const char *event_json, int event_type, int trace_id)
{
    if (instance == NULL)
    {
        return STATUS_INSTANCE_NOT_CREATED;
    }

    if (event_json == NULL)
    {
        return STATUS_INVALID_ARGUMENT;
    }

    if (!instance->tracing)
    {
        return STATUS_SUCCESS;
    }

    char *event = malloc(strlen(event_json) * 6 + 80);
    if (event == NULL)
    {
        return STATUS_OUT_OF_MEMORY;
    }

    char *end = event + sprintf(event, "{\"eventName\": \"");
    for (const unsigned char *c = (const unsigned char *)event_json; *c != '\0'; c++)
    {
        if (*c == '"' || *c == '\\')
        {
            end += sprintf(end, "\\%c", *c);
        }
        else if (*c < 0x20)
        {
            end += sprintf(end, "\\u%04x", *c);
        }
        else
        {
            *end++ = (char)*c;
        }
    }

    sprintf(end, "\",\"eventType\": %d,\"eventId\": %d}", event_type, trace_id);
    return save_event(event);
}

/* With len 0 returns the byte count of [event,event,...], else writes it without a terminator. */
int GetEvents(char *events_chars, int len)
{
    if (instance == NULL)
    {
        return STATUS_INSTANCE_NOT_CREATED;
    }

    if (instance->count == 0)
    {
        return 0;
    }

    int size = 1 + instance->count;
    for (int i = 0; i < instance->count; i++)
    {
        size += (int)strlen(instance->events[i]);
    }

    if (len == 0)
    {
        return size;
    }

    if (events_chars == NULL)
    {
        return STATUS_INVALID_ARGUMENT;
    }

    if (len < size)
    {
        return STATUS_BUFFER_TOO_SMALL;
    }

    char *end = events_chars;
    for (int i = 0; i < instance->count; i++)
    {
        *end++ = i == 0 ? '[' : ',';
        size_t length = strlen(instance->events[i]);
        memcpy(end, instance->events[i], length);
        end += length;
    }

    *end = ']';
    return size;
}
