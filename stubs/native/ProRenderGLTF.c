/*
 * Stand-in for the native glTF import/export library "ProRenderGLTF" that the Engine's binding
 * loads (LANLETRA.ProRender.Engine/src/Core/RprGLTF.cs). Only rprExportToGLTF, the entry point the scene export
 * reaches, written from that caller.
 *
 * The context, material system, uber-material context and scenes are opaque handles of the
 * renderer stand-in (their contents live there), so the export writes a minimal valid glTF 2.0
 * JSON file at the given path: the asset block and one empty scene per exported scene.
 * Returns 0 on success, a negative status when the arguments are unusable or the file cannot be
 * written.
 */
#include <stdint.h>
#include <stdio.h>

/* Numbered as the Engine's Rpr.Status (stubs/Rpr/Rpr.cs). */
#define STATUS_SUCCESS 0
#define STATUS_INVALID_PARAMETER (-11)
#define STATUS_IO_ERROR (-18)

int rprExportToGLTF(const char *filename, void *context, void *material_system, void *uber_context,
                    void *scenes, int64_t scene_count)
{
    FILE *f;
    int64_t i;
    int failed;
    (void)context; (void)material_system; (void)uber_context;

    if (filename == NULL || filename[0] == '\0' || scene_count < 0 || (scene_count > 0 && scenes == NULL))
        return STATUS_INVALID_PARAMETER;

    f = fopen(filename, "wb");
    if (f == NULL)
        return STATUS_IO_ERROR;

    fprintf(f, "{\n  \"asset\": { \"version\": \"2.0\", \"generator\": \"glTF export stand-in\" }");
    if (scene_count > 0)
    {
        fprintf(f, ",\n  \"scene\": 0,\n  \"scenes\": [");
        for (i = 0; i < scene_count; i++)
            fprintf(f, "%s\n    { \"name\": \"Scene %lld\" }", i ? "," : "", (long long)i);
        fprintf(f, "\n  ]");
    }
    fprintf(f, "\n}\n");

    failed = ferror(f);
    if (fclose(f) != 0 || failed)
        return STATUS_IO_ERROR;
    return STATUS_SUCCESS;
}
