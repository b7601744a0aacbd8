.PHONY: test

# The serial line shim (stubs/FWriterStandIn/ptyline.c) lets SerialPort raise DTR on the stand-in's pseudo-terminal.
SHIM := $(CURDIR)/stubs/FWriterStandIn/ptyline.so

test: $(SHIM)
	LD_PRELOAD=$(SHIM) dotnet test F_WRITER.sln

$(SHIM): stubs/FWriterStandIn/ptyline.c
	gcc -shared -fPIC -o $@ $< -ldl
