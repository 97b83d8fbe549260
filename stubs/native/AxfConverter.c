/*
 * Stand-in for the native AxF material converter "AxfConverter" that the Engine's binding loads
 * (LANLETRA.ProRender.Engine/src/Materials/Axf/AxfConverter.cs, DllImport "AxfConverter.dll"). Only the two entry
 * points the AxF material path reaches (AxfConverter.ConvertFile with lights), written from that
 * caller and from the XML material reader that consumes the result (RprXmlMaterial, XmlParser).
 *
 * It does not decode the AxF measurement data. A file that cannot be opened gives -1 images and
 * an empty XML string. A readable file gives no images and a plain material graph in the
 * Engine's XML material format: a grey diffuse surface node named after the file and the
 * "UV_Input" node whose color0 RprAxfMaterial sets as the UV scale.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

/* Same layout as Engine.Materials.Axf.ImageInfo (sequential). */
typedef struct
{
    char *name;
    int32_t width;
    float mm_width;
    int32_t height;
    float mm_height;
    int32_t channel_count;
    int32_t depth;
    int32_t type;
} axf_image_info;

static int readable(const char *path)
{
    FILE *f;
    if (path == NULL || path[0] == '\0')
        return 0;
    f = fopen(path, "rb");
    if (f == NULL)
        return 0;
    fclose(f);
    return 1;
}

/* Base name of the path without folder and extension, XML-escaped into out. */
static void material_name(const char *path, char *out, size_t size)
{
    const char *start = path, *end, *p;
    size_t n = 0;
    for (p = path; *p; p++)
        if (*p == '/' || *p == '\\')
            start = p + 1;
    end = strrchr(start, '.');
    if (end == NULL || end == start)
        end = start + strlen(start);
    for (p = start; p < end && n + 7 < size; p++)
    {
        const char *esc = NULL;
        switch (*p)
        {
        case '&': esc = "&amp;"; break;
        case '<': esc = "&lt;"; break;
        case '>': esc = "&gt;"; break;
        case '"': esc = "&quot;"; break;
        case '\'': esc = "&apos;"; break;
        }
        if (esc != NULL)
        {
            memcpy(out + n, esc, strlen(esc));
            n += strlen(esc);
        }
        else
            out[n++] = *p;
    }
    out[n] = '\0';
}

int getAxfFileImageInfo(const char *file_path, axf_image_info *out_image_infos, int32_t info_count)
{
    (void)out_image_infos; (void)info_count;
    return readable(file_path) ? 0 : -1;
}

void convertAxfFileTo(const char *file_path, char *out_xml_data, int32_t xml_data_count, int32_t xml_lights_count,
                      void **out_images_data)
{
    char name[512];
    (void)xml_lights_count; (void)out_images_data;

    if (out_xml_data == NULL || xml_data_count <= 0)
        return;
    out_xml_data[0] = '\0';
    if (!readable(file_path))
        return;

    material_name(file_path, name, sizeof(name));
    snprintf(out_xml_data, (size_t)xml_data_count,
             "<material name=\"%s\">"
             "<node name=\"UV_Input\" node_type=\"ARITHMETIC\">"
             "<param name=\"color0\" type=\"float4\" value=\"1,1,1,1\"/>"
             "</node>"
             "<node name=\"%s\" node_type=\"DIFFUSE\" applyTo=\"surface\">"
             "<param name=\"color\" type=\"float4\" value=\"0.5,0.5,0.5,1\"/>"
             "</node>"
             "</material>",
             name, name);
}
