/*
 * Stand-in for the native image-filter library "RadeonImageFilters64" that the Engine's
 * bindings load (LANLETRA.ProRender.Engine/src/Core/Rif/Rif.cs and RifCL.cs). Only the entry points the Engine's
 * filter chain calls (tone mapper, bloom, denoiser) are here, written from those callers.
 *
 * Plain and in-process: contexts, queues, filters and images are heap objects; an image holds
 * its pixels in host memory that ImageMap hands out. An image made from "OpenCL memory" gets a
 * buffer keyed by that handle, so images made from the same handle share their pixels. The
 * handles that come from the renderer (OpenCL context, device, queue, memory) are opaque values
 * of another stand-in: they are compared, never dereferenced.
 * Executing a queue runs each attached filter from its input image into its output image:
 * bloom adds weight * (value - threshold) of the channels above the threshold; every other
 * filter copies the input into the output.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* Status values as the bindings name them (Rif.Status). */
#define RIF_SUCCESS 0
#define RIF_ERROR_OUT_OF_SYSTEM_MEMORY (-2)
#define RIF_ERROR_UNSUPPORTED_IMAGE_FORMAT (-8)
#define RIF_ERROR_INVALID_OBJECT (-11)
#define RIF_ERROR_INVALID_PARAMETER (-12)
#define RIF_ERROR_INVALID_CONTEXT (-15)
#define RIF_ERROR_INVALID_QUEUE (-16)
#define RIF_ERROR_INVALID_FILTER (-17)

/* Rif.ComponentType, Rif.ImageFilterType (the one filter with its own operation). */
#define RIF_COMPONENT_TYPE_UINT8 0x1
#define RIF_COMPONENT_TYPE_FLOAT16 0x2
#define RIF_COMPONENT_TYPE_FLOAT32 0x3
#define RIF_IMAGE_FILTER_BLOOM 0x30

typedef void (*rif_callback)(void *user_data);

/* Same layout as Rif.RifImageDesc (passed by reference). */
typedef struct
{
    uint32_t image_width;
    uint32_t image_height;
    uint32_t image_depth;
    uint32_t image_row_pitch;
    uint32_t image_slice_pitch;
    uint32_t num_components;
    uint32_t type;
} rif_image_desc;

enum kind { KIND_CONTEXT = 1, KIND_QUEUE, KIND_FILTER, KIND_IMAGE };

typedef struct object
{
    enum kind kind;
    struct object *next;
} object;

typedef struct storage
{
    void *key; /* opaque memory handle the buffer stands for; NULL = owned by one image */
    unsigned char *data;
    size_t bytes;
    int refs;
    int external; /* data is the renderer's own frame buffer memory: not freed here */
    struct storage *next;
} storage;

typedef struct
{
    object base;
} context;

typedef struct
{
    object base;
    rif_image_desc desc;
    size_t bytes;
    storage *store;
} image;

typedef struct param
{
    char *name;
    float f[4];
    int32_t u;
    char *str;
    image *img;
    struct param *next;
} param;

typedef struct
{
    object base;
    uint32_t type;
    param *params;
} filter;

typedef struct entry
{
    filter *flt;
    image *in;
    image *out;
    struct entry *next;
} entry;

typedef struct
{
    object base;
    entry *entries;
} queue;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static object *live;
static storage *stores;

static void *find(void *handle, enum kind kind)
{
    object *o;
    for (o = live; o != NULL; o = o->next)
        if (o == handle && o->kind == kind)
            return o;
    return NULL;
}

static void *make(size_t size, enum kind kind)
{
    object *o = calloc(1, size);
    if (o == NULL)
        return NULL;
    o->kind = kind;
    o->next = live;
    live = o;
    return o;
}

static void unlink_object(object *gone)
{
    object **p;
    for (p = &live; *p != NULL; p = &(*p)->next)
        if (*p == gone)
        {
            *p = gone->next;
            return;
        }
}

static size_t component_size(uint32_t type)
{
    switch (type)
    {
    case RIF_COMPONENT_TYPE_UINT8: return 1;
    case RIF_COMPONENT_TYPE_FLOAT16: return 2;
    case RIF_COMPONENT_TYPE_FLOAT32: return 4;
    default: return 0;
    }
}

static int image_bytes(const rif_image_desc *d, size_t *bytes)
{
    size_t cs = component_size(d->type);
    size_t row, slice;
    if (cs == 0 || d->num_components < 1 || d->num_components > 4)
        return RIF_ERROR_UNSUPPORTED_IMAGE_FORMAT;
    if (d->image_width == 0 || d->image_height == 0)
        return RIF_ERROR_INVALID_PARAMETER;
    row = d->image_row_pitch ? d->image_row_pitch : (size_t)d->image_width * d->num_components * cs;
    slice = d->image_slice_pitch ? d->image_slice_pitch : row * d->image_height;
    *bytes = slice * (d->image_depth ? d->image_depth : 1);
    return RIF_SUCCESS;
}

static storage *acquire_storage(void *key, size_t bytes)
{
    storage *s;
    if (key != NULL)
        for (s = stores; s != NULL; s = s->next)
            if (s->key == key)
            {
                if (s->bytes < bytes)
                {
                    unsigned char *grown = realloc(s->data, bytes);
                    if (grown == NULL)
                        return NULL;
                    memset(grown + s->bytes, 0, bytes - s->bytes);
                    s->data = grown;
                    s->bytes = bytes;
                }
                s->refs++;
                return s;
            }
    s = calloc(1, sizeof(storage));
    if (s == NULL)
        return NULL;
    s->data = calloc(1, bytes);
    if (s->data == NULL)
    {
        free(s);
        return NULL;
    }
    s->key = key;
    s->bytes = bytes;
    s->refs = 1;
    s->next = stores;
    stores = s;
    return s;
}

static void release_storage(storage *gone)
{
    storage **p;
    if (--gone->refs > 0)
        return;
    for (p = &stores; *p != NULL; p = &(*p)->next)
        if (*p == gone)
        {
            *p = gone->next;
            break;
        }
    if (!gone->external)
        free(gone->data);
    free(gone);
}

static int create_image(void *ctx, const rif_image_desc *desc, void *key, const void *data, void **out_image)
{
    image *img;
    size_t bytes;
    int status;
    if (find(ctx, KIND_CONTEXT) == NULL)
        return RIF_ERROR_INVALID_CONTEXT;
    if (desc == NULL || out_image == NULL)
        return RIF_ERROR_INVALID_PARAMETER;
    status = image_bytes(desc, &bytes);
    if (status != RIF_SUCCESS)
        return status;
    img = make(sizeof(image), KIND_IMAGE);
    if (img == NULL)
        return RIF_ERROR_OUT_OF_SYSTEM_MEMORY;
    img->store = acquire_storage(key, bytes);
    if (img->store == NULL)
    {
        unlink_object(&img->base);
        free(img);
        return RIF_ERROR_OUT_OF_SYSTEM_MEMORY;
    }
    img->desc = *desc;
    img->bytes = bytes;
    if (data != NULL)
        memcpy(img->store->data, data, bytes);
    *out_image = img;
    return RIF_SUCCESS;
}

static int create_context(void **out_context)
{
    context *c;
    if (out_context == NULL)
        return RIF_ERROR_INVALID_PARAMETER;
    c = make(sizeof(context), KIND_CONTEXT);
    if (c == NULL)
        return RIF_ERROR_OUT_OF_SYSTEM_MEMORY;
    *out_context = c;
    return RIF_SUCCESS;
}

static param *get_param(filter *f, const char *name)
{
    param *p;
    if (name == NULL)
        return NULL;
    for (p = f->params; p != NULL; p = p->next)
        if (strcmp(p->name, name) == 0)
            return p;
    p = calloc(1, sizeof(param));
    if (p == NULL)
        return NULL;
    p->name = strdup(name);
    if (p->name == NULL)
    {
        free(p);
        return NULL;
    }
    p->next = f->params;
    f->params = p;
    return p;
}

static const param *read_param(const filter *f, const char *name)
{
    const param *p;
    for (p = f->params; p != NULL; p = p->next)
        if (strcmp(p->name, name) == 0)
            return p;
    return NULL;
}

static int set_floats(void *image_filter, const char *name, int n, float x, float y, float z, float w)
{
    filter *f;
    param *p;
    int status = RIF_SUCCESS;
    pthread_mutex_lock(&lock);
    f = find(image_filter, KIND_FILTER);
    if (f == NULL)
        status = RIF_ERROR_INVALID_FILTER;
    else if ((p = get_param(f, name)) == NULL)
        status = RIF_ERROR_INVALID_PARAMETER;
    else
    {
        float v[4] = { x, y, z, w };
        memset(p->f, 0, sizeof(p->f));
        memcpy(p->f, v, sizeof(float) * n);
    }
    pthread_mutex_unlock(&lock);
    return status;
}

static int same_shape(const image *a, const image *b)
{
    return a->desc.image_width == b->desc.image_width && a->desc.image_height == b->desc.image_height &&
           a->desc.num_components == b->desc.num_components && a->desc.type == b->desc.type && a->bytes == b->bytes;
}

static void run_filter(const filter *f, image *in, image *out)
{
    size_t n = in->bytes < out->bytes ? in->bytes : out->bytes;
    const param *threshold = read_param(f, "threshold");
    const param *weight = read_param(f, "weight");

    if (f->type == RIF_IMAGE_FILTER_BLOOM && in->desc.type == RIF_COMPONENT_TYPE_FLOAT32 && same_shape(in, out))
    {
        const float *src = (const float *)in->store->data;
        float *dst = (float *)out->store->data;
        float t = threshold ? threshold->f[0] : 0.0f;
        float w = weight ? weight->f[0] : 0.0f;
        uint32_t nc = in->desc.num_components;
        /* With four components the last is alpha and is copied unchanged. */
        uint32_t colour = nc == 4 ? 3 : nc;
        size_t count = in->bytes / sizeof(float);
        size_t i;
        for (i = 0; i < count; i++)
        {
            float v = src[i];
            if (i % nc < colour && v > t)
                v += w * (v - t);
            dst[i] = v;
        }
        return;
    }
    memmove(out->store->data, in->store->data, n);
}

static void drop_entries(queue *q, const filter *f, const image *img)
{
    entry **e = &q->entries;
    while (*e != NULL)
    {
        entry *cur = *e;
        if ((f != NULL && cur->flt == f) || (img != NULL && (cur->in == img || cur->out == img)))
        {
            *e = cur->next;
            free(cur);
        }
        else
            e = &cur->next;
    }
}

/* Removes every reference that queues and filters hold to an object being deleted. */
static void forget(const filter *f, const image *img)
{
    object *o;
    for (o = live; o != NULL; o = o->next)
    {
        if (o->kind == KIND_QUEUE)
            drop_entries((queue *)o, f, img);
        else if (o->kind == KIND_FILTER && img != NULL)
        {
            param *p;
            for (p = ((filter *)o)->params; p != NULL; p = p->next)
                if (p->img == img)
                    p->img = NULL;
        }
    }
}

int rifCreateContext(uint64_t api_version, uint32_t backend_api_type, uint32_t proctype, uint32_t device_id,
                     const char *cache_path, void **out_context)
{
    int status;
    (void)api_version; (void)backend_api_type; (void)proctype; (void)device_id; (void)cache_path;
    pthread_mutex_lock(&lock);
    status = create_context(out_context);
    pthread_mutex_unlock(&lock);
    return status;
}

int rifCreateContextFromOpenClContext(uint64_t api_version, void *cl_context, void *cl_device, void *cl_queue,
                                      const char *cache_path, void **out_context)
{
    int status;
    (void)api_version; (void)cl_context; (void)cl_device; (void)cl_queue; (void)cache_path;
    pthread_mutex_lock(&lock);
    status = create_context(out_context);
    pthread_mutex_unlock(&lock);
    return status;
}

int rifContextCreateCommandQueue(void *ctx, void **out_queue)
{
    int status = RIF_SUCCESS;
    pthread_mutex_lock(&lock);
    if (find(ctx, KIND_CONTEXT) == NULL)
        status = RIF_ERROR_INVALID_CONTEXT;
    else if (out_queue == NULL)
        status = RIF_ERROR_INVALID_PARAMETER;
    else if ((*out_queue = make(sizeof(queue), KIND_QUEUE)) == NULL)
        status = RIF_ERROR_OUT_OF_SYSTEM_MEMORY;
    pthread_mutex_unlock(&lock);
    return status;
}

int rifContextCreateImageFilter(void *ctx, uint32_t type, void **out_filter)
{
    int status = RIF_SUCCESS;
    filter *f;
    pthread_mutex_lock(&lock);
    if (find(ctx, KIND_CONTEXT) == NULL)
        status = RIF_ERROR_INVALID_CONTEXT;
    else if (out_filter == NULL)
        status = RIF_ERROR_INVALID_PARAMETER;
    else if ((f = make(sizeof(filter), KIND_FILTER)) == NULL)
        status = RIF_ERROR_OUT_OF_SYSTEM_MEMORY;
    else
    {
        f->type = type;
        *out_filter = f;
    }
    pthread_mutex_unlock(&lock);
    return status;
}

int rifContextCreateImage(void *ctx, const rif_image_desc *desc, const void *data, void **out_image)
{
    int status;
    pthread_mutex_lock(&lock);
    status = create_image(ctx, desc, NULL, data, out_image);
    pthread_mutex_unlock(&lock);
    return status;
}

int rifContextCreateImageFromOpenClMemory(void *ctx, const rif_image_desc *desc, void *mem, int is_image, void **out_image)
{
    int status;
    (void)is_image;
    pthread_mutex_lock(&lock);
    status = create_image(ctx, desc, mem, NULL, out_image);
    /* The OpenCL memory handle is the address of the frame buffer's pixels: filter them in place. */
    if (status == RIF_SUCCESS && mem != NULL && ((image *)*out_image)->store->refs == 1)
    {
        storage *s = ((image *)*out_image)->store;
        free(s->data);
        s->data = mem;
        s->external = 1;
    }
    pthread_mutex_unlock(&lock);
    return status;
}

int rifImageMap(void *handle, uint32_t map_type, void **data)
{
    int status = RIF_SUCCESS;
    image *img;
    (void)map_type;
    pthread_mutex_lock(&lock);
    img = find(handle, KIND_IMAGE);
    if (img == NULL)
        status = RIF_ERROR_INVALID_OBJECT;
    else if (data == NULL)
        status = RIF_ERROR_INVALID_PARAMETER;
    else
        *data = img->store->data;
    pthread_mutex_unlock(&lock);
    return status;
}

int rifImageUnmap(void *handle, void *ptr)
{
    int status = RIF_SUCCESS;
    image *img;
    pthread_mutex_lock(&lock);
    img = find(handle, KIND_IMAGE);
    if (img == NULL)
        status = RIF_ERROR_INVALID_OBJECT;
    else if (ptr != img->store->data)
        status = RIF_ERROR_INVALID_PARAMETER;
    pthread_mutex_unlock(&lock);
    return status;
}

int rifImageFilterSetParameter1u(void *image_filter, const char *name, int32_t x)
{
    int status = RIF_SUCCESS;
    filter *f;
    param *p;
    pthread_mutex_lock(&lock);
    f = find(image_filter, KIND_FILTER);
    if (f == NULL)
        status = RIF_ERROR_INVALID_FILTER;
    else if ((p = get_param(f, name)) == NULL)
        status = RIF_ERROR_INVALID_PARAMETER;
    else
        p->u = x;
    pthread_mutex_unlock(&lock);
    return status;
}

int rifImageFilterSetParameter1f(void *image_filter, const char *name, float x)
{
    return set_floats(image_filter, name, 1, x, 0, 0, 0);
}

int rifImageFilterSetParameter3f(void *image_filter, const char *name, float x, float y, float z)
{
    return set_floats(image_filter, name, 3, x, y, z, 0);
}

int rifImageFilterSetParameter4f(void *image_filter, const char *name, float x, float y, float z, float w)
{
    return set_floats(image_filter, name, 4, x, y, z, w);
}

int rifImageFilterSetParameterString(void *image_filter, const char *name, const char *value)
{
    int status = RIF_SUCCESS;
    filter *f;
    param *p;
    pthread_mutex_lock(&lock);
    f = find(image_filter, KIND_FILTER);
    if (f == NULL)
        status = RIF_ERROR_INVALID_FILTER;
    else if ((p = get_param(f, name)) == NULL)
        status = RIF_ERROR_INVALID_PARAMETER;
    else
    {
        char *copy = value ? strdup(value) : NULL;
        free(p->str);
        p->str = copy;
    }
    pthread_mutex_unlock(&lock);
    return status;
}

int rifImageFilterSetParameterImage(void *image_filter, const char *name, void *handle)
{
    int status = RIF_SUCCESS;
    filter *f;
    image *img;
    param *p;
    pthread_mutex_lock(&lock);
    f = find(image_filter, KIND_FILTER);
    img = find(handle, KIND_IMAGE);
    if (f == NULL)
        status = RIF_ERROR_INVALID_FILTER;
    else if (img == NULL)
        status = RIF_ERROR_INVALID_OBJECT;
    else if ((p = get_param(f, name)) == NULL)
        status = RIF_ERROR_INVALID_PARAMETER;
    else
        p->img = img;
    pthread_mutex_unlock(&lock);
    return status;
}

int rifCommandQueueAttachImageFilter(void *command_queue, void *image_filter, void *input_image, void *output_image)
{
    int status = RIF_SUCCESS;
    queue *q;
    entry *e, **tail;
    pthread_mutex_lock(&lock);
    q = find(command_queue, KIND_QUEUE);
    if (q == NULL)
        status = RIF_ERROR_INVALID_QUEUE;
    else if (find(image_filter, KIND_FILTER) == NULL)
        status = RIF_ERROR_INVALID_FILTER;
    else if (find(input_image, KIND_IMAGE) == NULL || find(output_image, KIND_IMAGE) == NULL)
        status = RIF_ERROR_INVALID_OBJECT;
    else if ((e = calloc(1, sizeof(entry))) == NULL)
        status = RIF_ERROR_OUT_OF_SYSTEM_MEMORY;
    else
    {
        e->flt = image_filter;
        e->in = input_image;
        e->out = output_image;
        for (tail = &q->entries; *tail != NULL; tail = &(*tail)->next)
            ;
        *tail = e;
    }
    pthread_mutex_unlock(&lock);
    return status;
}

int rifCommandQueueDetachImageFilter(void *command_queue, void *image_filter)
{
    int status = RIF_SUCCESS;
    queue *q;
    pthread_mutex_lock(&lock);
    q = find(command_queue, KIND_QUEUE);
    if (q == NULL)
        status = RIF_ERROR_INVALID_QUEUE;
    else if (find(image_filter, KIND_FILTER) == NULL)
        status = RIF_ERROR_INVALID_FILTER;
    else
        drop_entries(q, image_filter, NULL);
    pthread_mutex_unlock(&lock);
    return status;
}

int rifContextExecuteCommandQueue(void *ctx, void *command_queue, rif_callback finished, void *data, float *time)
{
    int status = RIF_SUCCESS;
    queue *q;
    (void)time;
    pthread_mutex_lock(&lock);
    q = find(command_queue, KIND_QUEUE);
    if (find(ctx, KIND_CONTEXT) == NULL)
        status = RIF_ERROR_INVALID_CONTEXT;
    else if (q == NULL)
        status = RIF_ERROR_INVALID_QUEUE;
    else
    {
        entry *e;
        for (e = q->entries; e != NULL; e = e->next)
            run_filter(e->flt, e->in, e->out);
    }
    pthread_mutex_unlock(&lock);
    if (status == RIF_SUCCESS && finished != NULL)
        finished(data);
    return status;
}

static int check_queue(void *command_queue)
{
    int status;
    pthread_mutex_lock(&lock);
    status = find(command_queue, KIND_QUEUE) ? RIF_SUCCESS : RIF_ERROR_INVALID_QUEUE;
    pthread_mutex_unlock(&lock);
    return status;
}

/* Execution finishes inside rifContextExecuteCommandQueue, so there is nothing left to wait for. */
int rifFlushQueue(void *command_queue)
{
    return check_queue(command_queue);
}

int rifSyncronizeQueue(void *command_queue)
{
    return check_queue(command_queue);
}

int rifObjectDelete(void *obj)
{
    object *o;
    pthread_mutex_lock(&lock);
    for (o = live; o != NULL && o != obj; o = o->next)
        ;
    if (o == NULL)
    {
        pthread_mutex_unlock(&lock);
        return RIF_ERROR_INVALID_OBJECT;
    }
    unlink_object(o);
    switch (o->kind)
    {
    case KIND_IMAGE:
        forget(NULL, (image *)o);
        release_storage(((image *)o)->store);
        break;
    case KIND_FILTER:
    {
        param *p = ((filter *)o)->params;
        forget((filter *)o, NULL);
        while (p != NULL)
        {
            param *next = p->next;
            free(p->name);
            free(p->str);
            free(p);
            p = next;
        }
        break;
    }
    case KIND_QUEUE:
        {
            entry *e = ((queue *)o)->entries;
            while (e != NULL)
            {
                entry *next = e->next;
                free(e);
                e = next;
            }
        }
        break;
    case KIND_CONTEXT:
        /* Objects made in the context stay valid; the Engine deletes them on its own. */
        break;
    }
    free(o);
    pthread_mutex_unlock(&lock);
    return RIF_SUCCESS;
}
