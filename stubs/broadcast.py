#!/usr/bin/env python3
"""Stand-in for the companion app's broadcast of a registered window message.

Usage: broadcast.py MESSAGE_NAME [PATH_TO_libuser32.so]

Gets the message number from the user32 stand-in and posts it to every top-level window of the
X display in $DISPLAY, as Mono's X11 driver takes a posted message: a ClientMessage of the atom
"_SWF_PostMessageAtom", format 32, sent to the client (child) window of each top-level window.
"""
import ctypes
import ctypes.util
import os
import sys

Window = ctypes.c_ulong


class XClientMessageEvent(ctypes.Structure):
    _fields_ = [("type", ctypes.c_int), ("serial", ctypes.c_ulong), ("send_event", ctypes.c_int),
                ("display", ctypes.c_void_p), ("window", Window), ("message_type", ctypes.c_ulong),
                ("format", ctypes.c_int), ("l", ctypes.c_long * 5)]


class XEvent(ctypes.Union):
    _fields_ = [("xclient", XClientMessageEvent), ("pad", ctypes.c_long * 24)]


def children(x, display, window):
    root, parent, kids, count = Window(), Window(), ctypes.POINTER(Window)(), ctypes.c_uint()
    x.XQueryTree(display, window, ctypes.byref(root), ctypes.byref(parent), ctypes.byref(kids), ctypes.byref(count))
    found = [kids[i] for i in range(count.value)]
    if kids:
        x.XFree(kids)
    return found


def main():
    name = sys.argv[1]
    here = os.path.dirname(os.path.abspath(__file__))
    library = sys.argv[2] if len(sys.argv) > 2 else os.path.join(here, "../src/bin/Debug/net48/libuser32.so")
    user32 = ctypes.CDLL(library)
    user32.RegisterWindowMessage.restype = ctypes.c_uint
    message = user32.RegisterWindowMessage(name.encode())

    x = ctypes.CDLL(ctypes.util.find_library("X11"))
    x.XOpenDisplay.restype = ctypes.c_void_p
    x.XDefaultRootWindow.restype = Window
    x.XInternAtom.restype = ctypes.c_ulong
    for function in (x.XDefaultRootWindow, x.XFlush, x.XCloseDisplay, x.XFree):
        function.argtypes = [ctypes.c_void_p]
    x.XInternAtom.argtypes = [ctypes.c_void_p, ctypes.c_char_p, ctypes.c_int]
    x.XQueryTree.argtypes = [ctypes.c_void_p, Window] + [ctypes.c_void_p] * 4
    x.XSendEvent.argtypes = [ctypes.c_void_p, Window, ctypes.c_int, ctypes.c_long, ctypes.c_void_p]
    display = x.XOpenDisplay(None)
    if not display:
        sys.exit("cannot open display " + os.environ.get("DISPLAY", ""))
    atom = x.XInternAtom(display, b"_SWF_PostMessageAtom", 0)

    sent = 0
    for top in children(x, display, x.XDefaultRootWindow(display)):
        for client in children(x, display, top):
            event = XEvent()
            event.xclient.type = 33  # ClientMessage
            event.xclient.window = client
            event.xclient.message_type = atom
            event.xclient.format = 32
            event.xclient.l[0] = client
            event.xclient.l[1] = message
            x.XSendEvent(display, client, 0, 0, ctypes.byref(event))
            sent += 1
    x.XFlush(display)
    x.XCloseDisplay(display)
    print("%s (0x%X) posted to %d window(s)" % (name, message, sent))


main()
