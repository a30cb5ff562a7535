# Builds FWLogBeta and the stand-in for Windows, the FWFilterUsb driver and the wheels (stubs/),
# then runs the tests or starts the program over the stand-in.
STUB = $(CURDIR)/stubs/build
RUN = $(STUB)/run
TEST = $(STUB)/test
XVFB = $(if $(DISPLAY),,xvfb-run -a)

# The stand-in's devices, driver registry data and report log, laid into the folder $(1)
lay = mkdir -p $(1) && cp -r stubs/registry stubs/devices.txt $(1)/ && touch $(1)/reports.log
# The stand-in's device thread calls into Mono from C, so Mono stops its threads by signal
env = LD_PRELOAD=$(STUB)/libfwstub.so LD_LIBRARY_PATH=$(STUB) MONO_REGISTRY_PATH=$(1)/registry \
      FWSTUB_DEVICES=$(1)/devices.txt FWSTUB_REPORTS=$(1)/reports.log MONO_THREADS_SUSPEND=preemptive

.PHONY: test run

$(STUB)/libfwstub.so: stubs/fwstub.c
	mkdir -p $(STUB)
	gcc -shared -fPIC -O2 -Wall -Wno-format-truncation -o $@ $< -ldl -lpthread
	for dll in hid user32 setupapi; do ln -sf libfwstub.so $(STUB)/lib$$dll.so; done

# Mono under the program's name, so that the process is named as on Windows and a second start
# sees the first (FWUtil.AlreadyRunning)
$(STUB)/FWLogBeta: $(STUB)/libfwstub.so
	ln -f $$(readlink -f $$(which mono)) $@ || cp $$(readlink -f $$(which mono)) $@

test: $(STUB)/libfwstub.so
	rm -rf $(TEST)
	$(call lay,$(TEST))
	$(call env,$(TEST)) $(XVFB) dotnet test tests

run: $(STUB)/FWLogBeta
	dotnet build src
	[ -d $(RUN) ] || { $(call lay,$(RUN)); }
	$(call env,$(RUN)) $(XVFB) $(STUB)/FWLogBeta $(CURDIR)/src/bin/Debug/net48/FWLogBeta.exe
