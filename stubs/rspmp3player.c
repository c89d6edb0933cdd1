/*
 * Stand-in for the decoder DLL rspmp3player.dll and its sound card. src/MP3Player.cs calls its one
 * entry point, interface1, through CallWindowProc with a command word and three arguments: ints,
 * strings, or 300-char buffers to fill. It decodes with libmpg123 and plays on a thread of its own,
 * paced at real time, into the one wave-out device here, number 0 (or -1, WAVE__MAPPER), which
 * writes what it plays to waveout.wav in the working directory as 16-bit PCM through libout123.
 */
#include <mpg123.h>
#include <out123.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define BUFFER 300

static mpg123_handle *decoder;
static struct mpg123_frameinfo info;
static long rate, totalbytes;
static int channels, startpaused, namedevice;
static off_t length;
static volatile off_t played, seekto = -1;
/* 0 = no track or finished, 1 = playing, 2 = paused. */
static volatile int status, stop;
static pthread_t thread;
static int running;

static void *playback(void *unused)
{
	unsigned char buffer[8192];
	size_t done = 0;
	int result = MPG123_OK;
	struct timespec next;
	out123_handle *device = out123_new();
	if (out123_open(device, "wav", "waveout.wav") == 0)
	{
		out123_start(device, rate, channels, MPG123_ENC_SIGNED_16);
	}
	clock_gettime(CLOCK_MONOTONIC, &next);
	while (!stop && (result == MPG123_OK || result == MPG123_NEW_FORMAT))
	{
		if (seekto >= 0)
		{
			mpg123_seek(decoder, seekto, SEEK_SET);
			seekto = -1;
			played = mpg123_tell(decoder);
		}
		if (status == 2)
		{
			usleep(10000);
			clock_gettime(CLOCK_MONOTONIC, &next);
			continue;
		}
		result = mpg123_read(decoder, buffer, sizeof buffer, &done);
		out123_play(device, buffer, done);
		played = mpg123_tell(decoder);
		/* Wait until the wall clock has caught up with the audio written so far. */
		next.tv_nsec += (long long)done * 1000000000 / (rate * channels * 2);
		next.tv_sec += next.tv_nsec / 1000000000;
		next.tv_nsec %= 1000000000;
		clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
	}
	out123_del(device);
	status = 0;
	return NULL;
}

static void closetrack(void)
{
	stop = 1;
	if (running)
	{
		pthread_join(thread, NULL);
		running = 0;
	}
	stop = 0;
	status = 0;
	mpg123_delete(decoder);
	decoder = NULL;
}

static int checkfile(const char *name)
{
	struct stat file;
	if (name[0] == 0)
	{
		return 1;
	}
	if (stat(name, &file) != 0 || !S_ISREG(file.st_mode) || access(name, R_OK) != 0)
	{
		return 3;
	}
	return file.st_size == 0 ? 2 : 0;
}

/* Opens the track and reads its format, its info and, through a full scan, its exact length. */
static int opentrack(const char *name)
{
	struct stat file;
	closetrack();
	memset(&info, 0, sizeof info);
	rate = totalbytes = length = played = 0;
	decoder = mpg123_new(NULL, NULL);
	mpg123_format_none(decoder);
	mpg123_format2(decoder, 0, MPG123_MONO | MPG123_STEREO, MPG123_ENC_SIGNED_16);
	if (stat(name, &file) != 0 || mpg123_open(decoder, name) != MPG123_OK
		|| mpg123_getformat(decoder, &rate, &channels, NULL) != MPG123_OK
		|| mpg123_scan(decoder) != MPG123_OK || mpg123_info(decoder, &info) != MPG123_OK)
	{
		closetrack();
		rate = 0;
		return 1;
	}
	totalbytes = file.st_size;
	length = mpg123_length(decoder);
	return 0;
}

static int starttrack(void)
{
	if (decoder == NULL || running)
	{
		return 1;
	}
	status = startpaused ? 2 : 1;
	running = pthread_create(&thread, NULL, playback, NULL) == 0;
	return 0;
}

static long milliseconds(off_t samples)
{
	return rate ? samples * 1000 / rate : 0;
}

static void mmss(char *buffer, off_t samples)
{
	long seconds = milliseconds(samples) / 1000;
	snprintf(buffer, BUFFER, "%02ld:%02ld", seconds / 60, seconds % 60);
}

int interface1(const char *command, intptr_t a, intptr_t b, intptr_t c)
{
	char *text = (char *)a;
	int number = (int)a;
	if (!strcmp(command, "checkfile")) return checkfile(text);
	if (!strcmp(command, "bclose")) closetrack();
	if (!strcmp(command, "bstatus")) return status;
	if (!strcmp(command, "setcontrolplayer")) startpaused = number;
	if (!strcmp(command, "test0")) return opentrack(text);
	if (!strcmp(command, "test3")) return starttrack();
	if (!strcmp(command, "pause") && status == 1) status = 2;
	if (!strcmp(command, "bresume") && status == 2) status = 1;
	if (!strcmp(command, "vbr")) return info.vbr != MPG123_CBR;
	if (!strcmp(command, "bitrate"))
	{
		/* A variable rate is averaged over the whole file: bits per millisecond are kbit/s. */
		return info.vbr == MPG123_CBR ? info.bitrate : (length ? totalbytes * 8 / milliseconds(length) : 0);
	}
	if (!strcmp(command, "layer")) return info.layer - 1;
	if (!strcmp(command, "samplerate")) return info.rate;
	/* libmpg123 counts stereo, joint stereo, dual channel, mono; the caller counts the other way. */
	if (!strcmp(command, "mode")) return info.layer ? 3 - info.mode : -1;
	if (!strcmp(command, "totalbytes")) return totalbytes;
	if (!strcmp(command, "getlenmp3")) return milliseconds(length);
	if (!strcmp(command, "getlengs")) return milliseconds(length) / 1000;
	if (!strcmp(command, "getlenstring")) mmss(text, length);
	if (!strcmp(command, "seconds")) return milliseconds(played) / 1000;
	if (!strcmp(command, "gettimeplay")) mmss(text, played);
	if (!strcmp(command, "getsecpor")) return length ? played * 100 / length : 0;
	if (!strcmp(command, "setpospor")) seekto = length * number / 100;
	if (!strcmp(command, "setwaveoutdevice")) return number != 0 && number != -1;
	if (!strcmp(command, "getnamedevice1")) namedevice = number;
	if (!strcmp(command, "getnamedevice2"))
	{
		snprintf(text, BUFFER, "%s", namedevice == 0 || namedevice == -1 ? "waveout.wav" : "");
	}
	if (!strcmp(command, "gotorsp"))
	{
		fprintf(stderr, "gotorsp: the maker's web page can't be had here\n");
	}
	return 0;
}
