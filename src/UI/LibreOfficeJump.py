# UNO client of LibreOfficeNavigator: python3 LibreOfficeJump.py <port>, the request as one JSON line on stdin.
# Prints "connected" once the office answers, "registered" once the document is loaded, and
# last "result <name>": ok, hiddensheet, csvreopened, note, hiddentext or busy; any failure exits 1.
import json, sys, time
import uno
from com.sun.star.beans import PropertyValue

CHART = "12dcae26-281f-416f-a234-c3086127382e"
MATH = "078b7aba-54fc-457f-8551-6147e776a997"
CSV_FILTER = "Text - txt - csv (StarCalc)"
# The remote component context and desktop, set once connected.
CONTEXT = {}


def pv(name, value):
    p = PropertyValue()
    p.Name, p.Value = name, value
    return p


def say(line):
    sys.stdout.write(line + "\n")
    sys.stdout.flush()


def connect(port):
    local = uno.getComponentContext()
    resolver = local.ServiceManager.createInstanceWithContext("com.sun.star.bridge.UnoUrlResolver", local)
    # The navigator times the wait, so this retries until the office accepts.
    while True:
        try:
            return resolver.resolve("uno:socket,host=127.0.0.1,port=%d;urp;StarOffice.ComponentContext" % port)
        except Exception:
            time.sleep(0.25)


def csv_options(path, value):
    # Comma separated, double quotes, from line 1, in the charset whose text holds the hit's value
    # (LibreOffice's numbers: UTF-16 65535, UTF-8 76, Shift_JIS 60, Windows-1252 1).
    data = open(path, "rb").read()
    encodings = [("utf-16", 65535)] if data[:2] in (b"\xff\xfe", b"\xfe\xff") \
        else [("utf-8-sig", 76), ("cp932", 60), ("cp1252", 1)]
    chosen = encodings[0][1]
    for codec, number in encodings:
        try:
            if value in data.decode(codec):
                chosen = number
                break
        except UnicodeDecodeError:
            pass
    return "44,34,%d,1,,0,false,true,true" % chosen


def open_doc(desktop, req):
    url = uno.systemPathToFileUrl(req["file"])
    for comp in desktop.Components:
        if hasattr(comp, "URL") and comp.URL == url:
            return comp, False
    args = [pv("Hidden", False)]
    if req["file"].lower().endswith(".csv"):
        args += [pv("FilterName", CSV_FILTER), pv("FilterOptions", csv_options(req["file"], req.get("value", "")))]
    return desktop.loadComponentFromURL(url, "_default", 0, tuple(args)), True


def show(doc):
    frame = doc.CurrentController.Frame
    win = frame.ContainerWindow
    win.setVisible(True)
    frame.activate()
    win.toFront()


def select(doc, target):
    current = doc.CurrentController.Selection
    # A selected drawing shape holds the view in draw mode, where text and cells do not take.
    if (current is not None and current.supportsService("com.sun.star.drawing.ShapeCollection")
            and not target.supportsService("com.sun.star.drawing.Shape")):
        dispatch(doc, ".uno:Escape")
    doc.CurrentController.select(target)


# ---- Calc ----

def sheet_of(doc, name):
    return doc.Sheets.getByName(name) if name and doc.Sheets.hasByName(name) else doc.CurrentController.ActiveSheet


def calc_cell(doc, req, fresh):
    sheet = sheet_of(doc, req["sheet"])
    if not sheet.IsVisible:
        return "hiddensheet"
    doc.CurrentController.setActiveSheet(sheet)
    value = req.get("value", "")
    if value and not fresh and req["cell"] and sheet.getCellRangeByName(req["cell"]).String != value:
        # Opened earlier with other import settings: reopen with the filter the search read it with,
        # unless that would drop the user's edits.
        if doc.isModified():
            return "busy"
        doc.close(True)
        doc, _ = open_doc(CONTEXT["desktop"], req)
        show(doc)
        select(doc, doc.CurrentController.ActiveSheet.getCellRangeByName("A1"))
        return "csvreopened"
    if req["cell"]:
        select(doc, sheet.getCellRangeByName(req["cell"]))
    return "ok"


def calc_shape(doc, req, fresh):
    sheet = sheet_of(doc, req["sheet"])
    if not sheet.IsVisible:
        return "hiddensheet"
    doc.CurrentController.setActiveSheet(sheet)
    shapes = list(iterate(sheet.DrawPage))
    named = [s for s in shapes if s.Name == req["shape"]] if req["shape"] else []
    # Without a name (or with several of it) the shape that holds the text is taken.
    if len(named) != 1 and req["text"]:
        named = [s for s in (named or shapes) if req["text"] in text_of(s)] or named
    if named:
        select(doc, named[0])
    elif req["cell"]:
        select(doc, sheet.getCellRangeByName(req["cell"]))
    return "ok"


def calc_note(doc, req, fresh):
    sheet = sheet_of(doc, req["sheet"])
    if not sheet.IsVisible:
        return "hiddensheet"
    doc.CurrentController.setActiveSheet(sheet)
    cell = sheet.getCellRangeByName(req["cell"])
    select(doc, cell)
    return "ok" if cell.Annotation.IsVisible else "note"


# ---- shared ----

def iterate(container):
    for i in range(container.Count):
        yield container.getByIndex(i)


def text_of(shape):
    try:
        return shape.String
    except Exception:
        return ""


def clsid(shape):
    try:
        return shape.CLSID.lower()
    except Exception:
        return ""


def url_portion(text, url):
    # The text portion (paragraphs, table cells) that carries a hyperlink to url.
    for para in iterate_enum(text):
        if para.supportsService("com.sun.star.text.TextTable"):
            for name in para.CellNames:
                found = url_portion(para.getCellByName(name), url)
                if found is not None:
                    return found
            continue
        for portion in iterate_enum(para):
            field = getattr(portion, "TextField", None) if portion.TextPortionType == "TextField" else None
            if getattr(portion, "HyperLinkURL", "") == url or getattr(field, "URL", None) == url:
                return portion
    return None


def iterate_enum(access):
    e = access.createEnumeration()
    while e.hasMoreElements():
        yield e.nextElement()


def nth_object(objects, kind, number):
    # number counts objects of the kind in document order (1-based); the first is the fallback.
    found = [o for o in objects if clsid(o) == kind]
    if not found:
        return None
    return found[number - 1] if 0 < number <= len(found) else found[0]


def control_shape(shapes, name, text):
    controls = [s for s in shapes if s.supportsService("com.sun.star.drawing.ControlShape")]
    for s in controls:
        if name and s.Control.Name == name:
            return s
    for s in controls:
        model = s.Control
        for prop in ("Label", "Text", "HelpText"):
            if text and model.getPropertySetInfo().hasPropertyByName(prop) and text in (model.getPropertyValue(prop) or ""):
                return s
    return None


def focus_control(doc, shape):
    # Outside design mode a control is not selected but focused; where the view has no control
    # for it (Impress), the shape is selected.
    view = doc.CurrentController.getControl(shape.Control)
    if view is not None:
        dispatch(doc, ".uno:Escape")
        view.setFocus()
    else:
        select(doc, shape)


def image_shape(shapes, name, number):
    images = [s for s in shapes if s.supportsService("com.sun.star.drawing.GraphicObjectShape")
              or s.supportsService("com.sun.star.text.TextGraphicObject")]
    for s in images:
        if name and s.Name == name:
            return s
    return images[number - 1] if 0 < number <= len(images) else None


# ---- Impress ----

def slide_page(doc, req):
    pages = doc.DrawPages
    n = req["slide"]
    page = pages.getByIndex(n - 1 if 0 < n <= pages.Count else 0)
    doc.CurrentController.setCurrentPage(page)
    return page


def text_shape(shapes, line):
    for s in shapes:
        if line and line in text_of(s):
            return s
    return None


def slide(doc, req, fresh):
    page = slide_page(doc, req)
    if not req["slideOnly"]:
        s = text_shape(iterate(page), req["line"])
        if s is not None:
            select(doc, s)
    return "ok"


def dispatch(doc, command):
    ctx = CONTEXT["ctx"]
    helper = ctx.ServiceManager.createInstanceWithContext("com.sun.star.frame.DispatchHelper", ctx)
    helper.executeDispatch(doc.CurrentController.Frame, command, "", 0, ())


def notes(doc, req, fresh):
    page = slide_page(doc, req)
    dispatch(doc, ".uno:NotesMode")
    s = text_shape(iterate(page.NotesPage), req["line"])
    if s is not None:
        select(doc, s)
    return "ok"


def slide_chart(doc, req, fresh):
    return slide_object(doc, req, CHART)


def slide_math(doc, req, fresh):
    return slide_object(doc, req, MATH)


def slide_object(doc, req, kind):
    page = slide_page(doc, req)
    # The number counts objects across the slides up to this one, as the search numbers them.
    before = sum(1 for i in range(req["slide"] - 1) for s in iterate(doc.DrawPages.getByIndex(i)) if clsid(s) == kind)
    target = nth_object(list(iterate(page)), kind, req["index"] - before)
    if target is not None:
        select(doc, target)
    return "ok"


def slide_control(doc, req, fresh):
    page = slide_page(doc, req)
    s = control_shape(list(iterate(page)), req["name"], req["text"])
    if s is not None:
        focus_control(doc, s)
    return "ok"


def slide_link(doc, req, fresh):
    page = slide_page(doc, req)
    if req["notes"]:
        dispatch(doc, ".uno:NotesMode")
        page = page.NotesPage
    for s in iterate(page):
        if hasattr(s, "Text") and url_portion(s.Text, req["url"]) is not None:
            select(doc, s)
            break
    return "ok"


def slide_image(doc, req, fresh):
    page = slide_page(doc, req)
    s = image_shape(list(iterate(page)), req["name"], req["imageNo"])
    if s is not None:
        select(doc, s)
    return "ok"


# ---- Writer ----

def matched_of(req):
    line, column, length = req["line"], req["column"], req["length"]
    return (line[column - 1:column - 1 + length], column - 1) if column >= 1 and length > 0 else (line, 0)


def in_document(doc, req):
    # The line is found whole (body, headers, footers, notes) and the match selected inside it; else
    # without its leading tabs (Writer drops the one after a .docx note's reference); else the matched text alone.
    matched, offset = matched_of(req)
    line = req["line"].lstrip("\t")
    for needle, skip in ((req["line"], offset), (line, offset - len(req["line"]) + len(line)), (matched, 0)):
        if not needle:
            continue
        desc = doc.createSearchDescriptor()
        desc.SearchString = needle
        desc.SearchCaseSensitive = True
        found = doc.findFirst(desc)
        if found is not None:
            cur = found.Text.createTextCursorByRange(found.Start)
            cur.goRight(skip, False)
            cur.goRight(len(matched), True)
            return cur
    return None


def in_frames(doc, req):
    # Text frames are outside the document search.
    matched, offset = matched_of(req)
    for frame in iterate(doc.TextFrames):
        at = frame.String.find(req["line"])
        if req["line"] and at >= 0:
            cur = frame.Text.createTextCursor()
            cur.goRight(at + offset, False)
            cur.goRight(len(matched), True)
            return cur
    return None


def in_shapes(doc, req):
    return text_shape(iterate(doc.DrawPage), req["line"])


def writer_text(doc, req, fresh):
    if req["comment"]:
        fields = [f for f in iterate_enum(doc.TextFields) if f.supportsService("com.sun.star.text.TextField.Annotation")]
        fields.sort(key=lambda f: position_key(doc, f.Anchor))
        i = req["commentIndex"]
        if 0 <= i < len(fields):
            select(doc, fields[i].Anchor)
        settings = doc.CurrentController.ViewSettings
        return "ok" if settings.ShowAnnotations else "note"
    # Shape and SmartArt text is looked for in frames and drawing shapes first, other text last there.
    inside = req["shape"] or req["smartArt"] >= 0
    steps = (in_frames, in_shapes, in_document) if inside else (in_document, in_frames)
    for step in steps:
        target = step(doc, req)
        if target is not None:
            select(doc, target)
            break
    if req["hidden"] and not doc.CurrentController.ViewSettings.ShowHiddenParagraphs:
        return "hiddentext"
    return "ok"


def position_key(doc, rng):
    # Reading order of an anchor: its page and its place on the page.
    vc = doc.CurrentController.ViewCursor
    vc.gotoRange(rng.Start, False)
    pos = vc.Position
    return (vc.Page, pos.Y, pos.X)


def writer_object(doc, req, kind):
    target = nth_object(list(iterate(doc.EmbeddedObjects)), kind, req["index"])
    if target is not None:
        select(doc, target)
    return "ok"


def writer_chart(doc, req, fresh):
    return writer_object(doc, req, CHART)


def writer_math(doc, req, fresh):
    return writer_object(doc, req, MATH)


def writer_image(doc, req, fresh):
    s = image_shape(list(iterate(doc.GraphicObjects)), req["name"], req["imageNo"])
    if s is not None:
        select(doc, s)
    return "ok"


def writer_control(doc, req, fresh):
    s = control_shape(list(iterate(doc.DrawPage)), req["name"], req["text"])
    if s is not None:
        focus_control(doc, s)
    return "ok"


def writer_link(doc, req, fresh):
    portion = url_portion(doc.Text, req["url"])
    if portion is not None:
        select(doc, portion.Text.createTextCursorByRange(portion))
    return "ok"


def file_only(doc, req, fresh):
    return "ok"


ACTIONS = {
    "cell": calc_cell, "shape": calc_shape, "note": calc_note, "file": file_only,
    "slide": slide, "notes": notes, "slideChart": slide_chart, "slideMath": slide_math,
    "slideControl": slide_control, "slideLink": slide_link, "slideImage": slide_image,
    "text": writer_text, "writerChart": writer_chart, "writerMath": writer_math,
    "writerImage": writer_image, "writerControl": writer_control, "writerLink": writer_link,
}


def main():
    port, req = int(sys.argv[1]), json.loads(sys.stdin.readline())
    ctx = connect(port)
    CONTEXT["ctx"] = ctx
    say("connected")
    desktop = CONTEXT["desktop"] = ctx.ServiceManager.createInstanceWithContext("com.sun.star.frame.Desktop", ctx)
    doc, fresh = open_doc(desktop, req)
    if doc is None:
        return 1
    say("registered")
    show(doc)
    say("result " + ACTIONS[req["action"]](doc, req, fresh))
    return 0


if __name__ == "__main__":
    sys.exit(main())
