/* Stand-in for the AMD driver's ADLX library (amdadlx64.dll), written from the calls that
   src/ELNEREX.AmdTuning.cs makes. It tunes no hardware: its GPUs and tuning state come from
   the plain text file named by ADLX_STUB_FILE, and applying or resetting a preset writes the
   new state back into that file. Tuning state belongs to each GPU, as does the preset
   interface that the tuning services hand out for it. Each interface is a struct whose first
   field points at its method table; a slot that the program does not call stays NULL.
   0 is success. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define STUB_VERSION 1
#define STUB_FAIL 1
#define MAX_GPUS 32

typedef struct
{
    void **table;
} Interface;

typedef struct Gpu Gpu;

/* An interface bound to one GPU. */
typedef struct
{
    void **table;
    Gpu *gpu;
} Bound;

struct Gpu
{
    void **table;
    int type;
    char name[128];
    int presets, turbo, rage;
    char applied[16];
    Bound services, preset;
};

static Gpu gpus[MAX_GPUS];
static unsigned gpuCount;

static int Release(void *self)
{
    return 0;
}

/* Rewrites the whole state file with the given preset applied to one GPU; the state changes
   only when the file took it, so the next run sees what this one answered. */
static int Save(Gpu *gpu, const char *preset)
{
    const char *path = getenv("ADLX_STUB_FILE");
    FILE *file = path ? fopen(path, "w") : NULL;
    unsigned i;
    if (!file)
    {
        return STUB_FAIL;
    }
    for (i = 0; i < gpuCount; i++)
    {
        fprintf(file, "gpu %d %s\npresets %d\nturbo %d\nrage %d\napplied %s\n", gpus[i].type, gpus[i].name,
            gpus[i].presets, gpus[i].turbo, gpus[i].rage, &gpus[i] == gpu ? preset : gpus[i].applied);
    }
    if (fclose(file) != 0)
    {
        return STUB_FAIL;
    }
    snprintf(gpu->applied, sizeof gpu->applied, "%s", preset);
    return 0;
}

/* GPU: 5 type, 7 name. */
static int GpuType(void *self, int *value)
{
    *value = ((Gpu *)self)->type;
    return 0;
}

static int GpuName(void *self, const char **value)
{
    *value = ((Gpu *)self)->name;
    return 0;
}

static void *gpuTable[8] = { NULL, Release, NULL, NULL, NULL, GpuType, NULL, GpuName };
static void *servicesTable[3];
static void *presetTable[18];

static int Load(void)
{
    const char *path = getenv("ADLX_STUB_FILE");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[256];
    Gpu *gpu = NULL;
    if (!file)
    {
        return STUB_FAIL;
    }
    gpuCount = 0;
    /* Each line sets at most one value of the GPU listed last: a pattern that does not match
       leaves its value as it is. */
    while (fgets(line, sizeof line, file))
    {
        if (gpuCount < MAX_GPUS && sscanf(line, "gpu %d %127[^\n]", &gpus[gpuCount].type, gpus[gpuCount].name) == 2)
        {
            gpu = &gpus[gpuCount++];
            gpu->table = gpuTable;
            gpu->presets = gpu->turbo = gpu->rage = 0;
            strcpy(gpu->applied, "none");
            gpu->services = (Bound) { servicesTable, gpu };
            gpu->preset = (Bound) { presetTable, gpu };
        }
        else if (gpu)
        {
            sscanf(line, "presets %d", &gpu->presets);
            sscanf(line, "turbo %d", &gpu->turbo);
            sscanf(line, "rage %d", &gpu->rage);
            sscanf(line, "applied %15s", gpu->applied);
        }
    }
    fclose(file);
    return 0;
}

/* GPU list: 3 size, 12 GPU at index. */
static unsigned ListSize(void *self)
{
    return gpuCount;
}

static int ListAt(void *self, unsigned index, void **value)
{
    if (index >= gpuCount)
    {
        *value = NULL;
        return STUB_FAIL;
    }
    *value = &gpus[index];
    return 0;
}

static void *listTable[13] = { NULL, Release, NULL, ListSize, [12] = ListAt };
static Interface list = { listTable };

/* Preset tuning of one GPU: 6 turbo supported, 7 rage supported, 16 apply turbo, 17 apply rage. */
static int TurboSupported(void *self, uint8_t *value)
{
    *value = ((Bound *)self)->gpu->turbo != 0;
    return 0;
}

static int RageSupported(void *self, uint8_t *value)
{
    *value = ((Bound *)self)->gpu->rage != 0;
    return 0;
}

static int ApplyTurbo(void *self)
{
    return Save(((Bound *)self)->gpu, "turbo");
}

static int ApplyRage(void *self)
{
    return Save(((Bound *)self)->gpu, "rage");
}

static void *presetTable[18] = { NULL, Release, [6] = TurboSupported, [7] = RageSupported, [16] = ApplyTurbo, [17] = ApplyRage };

/* The preset services of one GPU: 2 QueryInterface with a UTF-16 id. */
static int QueryInterface(void *self, const uint16_t *id, void **value)
{
    const char *wanted = "IADLXGPUPresetTuning";
    size_t i;
    for (i = 0; id[i] != 0 && id[i] == (uint8_t)wanted[i]; i++)
    {
    }
    if (id[i] != 0 || wanted[i] != 0)
    {
        *value = NULL;
        return STUB_FAIL;
    }
    *value = &((Bound *)self)->gpu->preset;
    return 0;
}

static void *servicesTable[3] = { NULL, Release, QueryInterface };

/* Tuning services, each call for the GPU it is given: 4 at factory, 5 reset to factory,
   7 preset tuning supported, 13 preset services. A pointer that is not one of the listed GPUs
   is refused before any output is written. */
static Gpu *Listed(void *gpu)
{
    unsigned i;
    for (i = 0; i < gpuCount; i++)
    {
        if (gpu == &gpus[i])
        {
            return &gpus[i];
        }
    }
    return NULL;
}

static int AtFactory(void *self, void *gpu, uint8_t *value)
{
    Gpu *listed = Listed(gpu);
    if (!listed)
    {
        return STUB_FAIL;
    }
    *value = strcmp(listed->applied, "none") == 0;
    return 0;
}

static int ResetToFactory(void *self, void *gpu)
{
    Gpu *listed = Listed(gpu);
    return listed ? Save(listed, "none") : STUB_FAIL;
}

static int PresetSupported(void *self, void *gpu, uint8_t *value)
{
    Gpu *listed = Listed(gpu);
    if (!listed)
    {
        return STUB_FAIL;
    }
    *value = listed->presets != 0;
    return 0;
}

static int PresetServices(void *self, void *gpu, void **value)
{
    Gpu *listed = Listed(gpu);
    if (!listed)
    {
        return STUB_FAIL;
    }
    *value = &listed->services;
    return 0;
}

static void *tuningTable[14] = { NULL, Release, [4] = AtFactory, ResetToFactory, [7] = PresetSupported, [13] = PresetServices };
static Interface tuning = { tuningTable };

/* System: 1 GPU list, 8 tuning services. */
static int SystemGpus(void *self, void **value)
{
    *value = &list;
    return 0;
}

static int SystemTuning(void *self, void **value)
{
    *value = &tuning;
    return 0;
}

static void *systemTable[9] = { NULL, SystemGpus, [8] = SystemTuning };
static Interface systemInterface = { systemTable };

int ADLXQueryFullVersion(uint64_t *version)
{
    *version = STUB_VERSION;
    return 0;
}

int ADLXInitialize(uint64_t version, void **system)
{
    *system = NULL;
    if (version != STUB_VERSION || Load() != 0)
    {
        return STUB_FAIL;
    }
    *system = &systemInterface;
    return 0;
}

int ADLXTerminate(void)
{
    gpuCount = 0;
    return 0;
}
