/*
 * Stand-in for the RTF page formatter behind Windows' user32.dll SendMessage(EM_FORMATRANGE),
 * built as a shared library named user32.dll so that Mono resolves the form's
 * [DllImport("user32.dll")] with it. It is a plain renderer: it reads the control's text through
 * Mono's embedding API (Control.FromHandle(window).Text) and draws it as plain text, line by line,
 * with libgdiplus on the page's graphics, which Graphics.GetHdc() hands over under Mono. The
 * formatting is the Windows formatter's and is not drawn.
 */
#include <stdint.h>
#include <stddef.h>

#define EM_FORMATRANGE 0x0439

typedef struct { int left, top, right, bottom; } native_rectangle;
typedef struct { void *hdc, *hdc_target; native_rectangle render, page; struct { int minimum, maximum; } characters; } format_range;
typedef struct { float x, y, width, height; } rectangle_f;

/* Mono's embedding API, exported by the mono executable. */
void *mono_image_loaded(const char *name);
void *mono_class_from_name(void *image, const char *name_space, const char *name);
void *mono_class_get_method_from_name(void *klass, const char *name, int parameter_count);
void *mono_runtime_invoke(void *method, void *object, void **parameters, void **exception);
void *mono_object_get_virtual_method(void *object, void *method);
uint16_t *mono_string_chars(void *string);
int mono_string_length(void *string);

/* libgdiplus. */
int GdipGetGenericFontFamilySansSerif(void **family);
int GdipCreateFont(void *family, float size, int style, int unit, void **font);
int GdipDeleteFont(void *font);
int GdipCreateSolidFill(uint32_t argb, void **brush);
int GdipDeleteBrush(void *brush);
int GdipMeasureString(void *graphics, const uint16_t *text, int length, void *font, const rectangle_f *layout, void *format, rectangle_f *bounds, int *fitted, int *lines);
int GdipDrawString(void *graphics, const uint16_t *text, int length, void *font, const rectangle_f *layout, void *format, void *brush);

static const rectangle_f unbounded = { 0, 0, 0, 0 };

static float text_width(void *graphics, void *font, const uint16_t *text, int length)
{
    rectangle_f bounds = { 0, 0, 0, 0 };
    GdipMeasureString(graphics, text, length, font, &unbounded, NULL, &bounds, NULL, NULL);
    return bounds.width;
}

/* The end of the line that starts at start: the longest run that fits the width, cut after a
   space where the run has one. A run too wide for even one character still takes one. */
static int line_end(void *graphics, void *font, const uint16_t *text, int start, int paragraph_end, float width)
{
    if (text_width(graphics, font, text + start, paragraph_end - start) <= width) return paragraph_end;
    int low = start + 1, high = paragraph_end - 1;
    while (low < high)
    {
        int middle = (low + high + 1) / 2;
        if (text_width(graphics, font, text + start, middle - start) <= width) low = middle; else high = middle - 1;
    }
    if (text[low] == ' ') return low;
    for (int index = low - 1; index > start; index--)
        if (text[index] == ' ') return index + 1;
    return low;
}

static void *preview_text(void *window)
{
    void *image = mono_image_loaded("System.Windows.Forms");
    void *control_class = image ? mono_class_from_name(image, "System.Windows.Forms", "Control") : NULL;
    if (!control_class) return NULL;
    void *parameters[] = { &window };
    void *control = mono_runtime_invoke(mono_class_get_method_from_name(control_class, "FromHandle", 1), NULL, parameters, NULL);
    if (!control) return NULL;
    void *get_text = mono_object_get_virtual_method(control, mono_class_get_method_from_name(control_class, "get_Text", 0));
    return mono_runtime_invoke(get_text, control, NULL, NULL);
}

/* wParam 1 draws, wParam 0 only measures; both return the index of the first character that did
   not fit. The release call (lParam NULL) returns 0. */
intptr_t SendMessage(void *window, int message, intptr_t draw, format_range *range)
{
    if (message != EM_FORMATRANGE || !range) return 0;
    void *string = preview_text(window);
    if (!string) return range->characters.minimum;
    const uint16_t *text = mono_string_chars(string);
    int length = mono_string_length(string);
    int end = range->characters.maximum < 0 || range->characters.maximum > length ? length : range->characters.maximum;

    /* The rectangles are in twips; Mono's page graphics draws one unit as one PostScript point. */
    float left = range->render.left / 20.0f, top = range->render.top / 20.0f;
    float width = (range->render.right - range->render.left) / 20.0f, bottom = range->render.bottom / 20.0f;
    void *family = NULL, *font = NULL, *brush = NULL;
    GdipGetGenericFontFamilySansSerif(&family);
    GdipCreateFont(family, 10, 0, 3, &font);
    GdipCreateSolidFill(0xFF202124, &brush);
    static const uint16_t sample[] = { 'A', 'g' };
    rectangle_f line_bounds = { 0, 0, 0, 0 };
    GdipMeasureString(range->hdc, sample, 2, font, &unbounded, NULL, &line_bounds, NULL, NULL);

    int position = range->characters.minimum;
    float y = top;
    /* Each line is measured on its own, and a page takes whole lines only; the first line of a
       page is drawn even when it is taller than the page, so that the pages always advance. */
    while (position < end && (y == top || y + line_bounds.height <= bottom))
    {
        int paragraph_end = position;
        while (paragraph_end < end && text[paragraph_end] != '\n') paragraph_end++;
        int stop = position < paragraph_end ? line_end(range->hdc, font, text, position, paragraph_end, width) : paragraph_end;
        if (draw)
        {
            rectangle_f layout = { left, y, 0, 0 };
            GdipDrawString(range->hdc, text + position, stop - position, font, &layout, NULL, brush);
        }
        y += line_bounds.height;
        position = stop;
        while (position < paragraph_end && text[position] == ' ') position++;
        if (position == paragraph_end && paragraph_end < end) position++;
    }
    GdipDeleteBrush(brush);
    GdipDeleteFont(font);
    return position;
}
