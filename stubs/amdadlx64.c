/* Stand-in for the AMD driver's ADLX library (amdadlx64.dll), written from the calls that
   src/ELNEREX.AmdTuning.cs makes. It tunes no hardware: its GPUs and tuning state come from
   the plain text file named by ADLX_STUB_FILE, and applying or resetting a preset writes the
   new state back into that file. Each interface is a struct whose first field points at its
   method table; a slot that the program does not call stays NULL. 0 is success. */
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

typedef struct
{
    void **table;
    int type;
    char name[128];
} Gpu;

static Gpu gpus[MAX_GPUS];
static unsigned gpuCount;
static int presets, turbo, rage;
static char applied[16];

static int Release(void *self)
{
    return 0;
}

/* Rewrites the whole state file with the given preset applied; the state changes only when
   the file took it, so the next run sees what this one answered. */
static int Save(const char *preset)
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
        fprintf(file, "gpu %d %s\n", gpus[i].type, gpus[i].name);
    }
    fprintf(file, "presets %d\nturbo %d\nrage %d\napplied %s\n", presets, turbo, rage, preset);
    if (fclose(file) != 0)
    {
        return STUB_FAIL;
    }
    snprintf(applied, sizeof applied, "%s", preset);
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

static int Load(void)
{
    const char *path = getenv("ADLX_STUB_FILE");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[256];
    if (!file)
    {
        return STUB_FAIL;
    }
    gpuCount = 0;
    presets = turbo = rage = 0;
    strcpy(applied, "none");
    /* Each line sets at most one value: a pattern that does not match leaves its value as it is. */
    while (fgets(line, sizeof line, file))
    {
        if (gpuCount < MAX_GPUS && sscanf(line, "gpu %d %127[^\n]", &gpus[gpuCount].type, gpus[gpuCount].name) == 2)
        {
            gpus[gpuCount++].table = gpuTable;
        }
        sscanf(line, "presets %d", &presets);
        sscanf(line, "turbo %d", &turbo);
        sscanf(line, "rage %d", &rage);
        sscanf(line, "applied %15s", applied);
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

/* Preset tuning: 6 turbo supported, 7 rage supported, 16 apply turbo, 17 apply rage. */
static int TurboSupported(void *self, uint8_t *value)
{
    *value = turbo != 0;
    return 0;
}

static int RageSupported(void *self, uint8_t *value)
{
    *value = rage != 0;
    return 0;
}

static int ApplyTurbo(void *self)
{
    return Save("turbo");
}

static int ApplyRage(void *self)
{
    return Save("rage");
}

static void *presetTable[18] = { NULL, Release, [6] = TurboSupported, [7] = RageSupported, [16] = ApplyTurbo, [17] = ApplyRage };
static Interface preset = { presetTable };

/* The preset services: 2 QueryInterface with a UTF-16 id. */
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
    *value = &preset;
    return 0;
}

static void *servicesTable[3] = { NULL, Release, QueryInterface };
static Interface services = { servicesTable };

/* Tuning services: 4 at factory, 5 reset to factory, 7 preset tuning supported, 13 preset services. */
static int AtFactory(void *self, uint8_t *value)
{
    *value = strcmp(applied, "none") == 0;
    return 0;
}

static int ResetToFactory(void *self)
{
    return Save("none");
}

static int PresetSupported(void *self, uint8_t *value)
{
    *value = presets != 0;
    return 0;
}

static int PresetServices(void *self, void **value)
{
    *value = &services;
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
