/*
 * Stand-in for the graphics adapters behind dxgi.dll. An adapter is a device, so this one lists
 * the adapters of a setting instead: SCOUT_ADAPTERS, comma-separated vendor:bytes pairs such as
 * 4318:8589934592,5140:17179869184, each one adapter with that VendorId and DedicatedVideoMemory;
 * unset or empty means none. Built into libdxgi.so beside Scout.exe where the build does not run
 * on Windows, the name under which Mono looks up dxgi.dll. It holds only what Hardware.Graphics
 * calls: CreateDXGIFactory, the factory's EnumAdapters (slot 7), the adapter's GetDesc (slot 8)
 * and Release (slot 2) on both.
 */
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define DXGI_ERROR_NOT_FOUND ((int32_t)0x887A0002)

/* Laid out as Hardware.Adapter. */
struct desc {
    uint16_t description[128];
    uint32_t vendor, device, subsys, revision;
    size_t video, system, shared;
    int64_t luid;
};

/* A COM object: its first field points to its table of methods. */
struct object {
    void **table;
    uint32_t count;
    struct desc desc;
};

static uint32_t Release(struct object *o)
{
    uint32_t left = --o->count;
    if (left == 0) free(o);
    return left;
}

static int32_t GetDesc(struct object *adapter, struct desc *desc)
{
    *desc = adapter->desc;
    return 0;
}

static void *adapter_table[9] = { NULL, NULL, Release, NULL, NULL, NULL, NULL, NULL, GetDesc };

static int32_t EnumAdapters(struct object *factory, uint32_t index, struct object **adapter)
{
    const char *entry = getenv("SCOUT_ADAPTERS");
    for (uint32_t i = 0; entry && i < index; i++)
        if ((entry = strchr(entry, ','))) entry++;
    if (!entry || !*entry) return DXGI_ERROR_NOT_FOUND;
    struct object *o = calloc(1, sizeof *o);
    char *end;
    o->table = adapter_table;
    o->count = 1;
    o->desc.vendor = (uint32_t)strtoul(entry, &end, 10);
    if (*end == ':') o->desc.video = (size_t)strtoull(end + 1, NULL, 10);
    *adapter = o;
    return 0;
}

static void *factory_table[8] = { NULL, NULL, Release, NULL, NULL, NULL, NULL, EnumAdapters };

int32_t CreateDXGIFactory(const void *id, struct object **factory)
{
    struct object *o = calloc(1, sizeof *o);
    o->table = factory_table;
    o->count = 1;
    *factory = o;
    return 0;
}
