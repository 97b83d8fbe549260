/*
 * Stand-in for the native scene export library "RprLoadStore64" that the Engine's binding
 * loads (LANLETRA.ProRender.Engine/src/Core/RprLoadStore.cs, DllImport "RprLoadStore64.dll"). Only rprsExport, the
 * one entry point the binding declares, written from that caller.
 *
 * The context and scene are opaque handles of the renderer stand-in: their contents live in
 * that stand-in, so the file written here records what this call receives - the handles and
 * the extra custom parameters (names with their int or float values) - as plain text lines.
 * Returns 0 on success, a negative status when the path is missing or cannot be written.
 */
#include <stdint.h>
#include <stdio.h>

/* Numbered as the Engine's Rpr.Status (stubs/Rpr/Rpr.cs). */
#define STATUS_SUCCESS 0
#define STATUS_INVALID_PARAMETER (-11)
#define STATUS_IO_ERROR (-18)

int rprsExport(const char *rprs_file_name, void *context, void *scene,
               int32_t int_number, const char **int_names, const int32_t *int_values,
               int32_t float_number, const char **float_names, const float *float_values)
{
    FILE *f;
    int32_t i;
    int failed;

    if (rprs_file_name == NULL || rprs_file_name[0] == '\0' || int_number < 0 || float_number < 0 ||
        (int_number > 0 && (int_names == NULL || int_values == NULL)) ||
        (float_number > 0 && (float_names == NULL || float_values == NULL)))
        return STATUS_INVALID_PARAMETER;

    f = fopen(rprs_file_name, "wb");
    if (f == NULL)
        return STATUS_IO_ERROR;

    fprintf(f, "scene export\n");
    fprintf(f, "context %llu\n", (unsigned long long)(uintptr_t)context);
    fprintf(f, "scene %llu\n", (unsigned long long)(uintptr_t)scene);
    for (i = 0; i < int_number; i++)
        fprintf(f, "int %s %d\n", int_names[i] ? int_names[i] : "", int_values[i]);
    for (i = 0; i < float_number; i++)
        fprintf(f, "float %s %.9g\n", float_names[i] ? float_names[i] : "", float_values[i]);

    failed = ferror(f);
    if (fclose(f) != 0 || failed)
        return STATUS_IO_ERROR;
    return STATUS_SUCCESS;
}
