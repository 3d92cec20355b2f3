/* A stand-in of the native plug-in "aac", not the plug-in: the faac encoder and faad2 decoder
 * functions that Recorder.cs calls, with the structs and 32-bit arguments as Recorder declares
 * them. Encoding hands on to libvo-aacenc (AAC-LC, 16-bit input, ADTS by default); decoding
 * hands on to libfaad.so.2, loaded with dlopen since its symbols bear the names exported here. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <stddef.h>
#include <vo-aacenc/voAAC.h>
#include <vo-aacenc/cmnMemory.h>

#define NeAACDecOpen faad_Open
#define NeAACDecClose faad_Close
#define NeAACDecGetCurrentConfiguration faad_GetCurrentConfiguration
#define NeAACDecSetConfiguration faad_SetConfiguration
#define NeAACDecInit faad_Init
#define NeAACDecDecode faad_Decode
#include <neaacdec.h>
#undef NeAACDecOpen
#undef NeAACDecClose
#undef NeAACDecGetCurrentConfiguration
#undef NeAACDecSetConfiguration
#undef NeAACDecInit
#undef NeAACDecDecode

#define EXPORT __attribute__((visibility("default")))
#define FRAME_LEN 1024

/* ---- encoder ---- */

typedef struct
{
	int version;
	char *name;
	char *copyright;
	unsigned int mpegVersion, aacObjectType, allowMidside, useLfe, useTns;
	unsigned int bitRate, bandWidth, quantqual, outputFormat;
	void *psymodellist;
	unsigned int psymodelidx, inputFormat;
	int shortctl;
	int channel_map[64];
} faacEncConfiguration;

enum { LOW = 2, FAAC_INPUT_16BIT = 1, FAAC_INPUT_32BIT = 3 };

typedef struct
{
	faacEncConfiguration conf;
	VO_AUDIO_CODECAPI api;
	VO_HANDLE vo;
	unsigned int sampleRate, numChannels;
	short input[];
} Encoder;

static int applyConfiguration(Encoder *enc)
{
	AACENC_PARAM param = { 0 };
	param.sampleRate = enc->sampleRate;
	param.nChannels = enc->numChannels;
	param.bitRate = enc->conf.bitRate ? enc->conf.bitRate * enc->numChannels : 3 * enc->sampleRate * enc->numChannels;
	param.adtsUsed = enc->conf.outputFormat;
	return enc->api.SetParam(enc->vo, VO_PID_AAC_ENCPARAM, &param) == VO_ERR_NONE;
}

EXPORT void *faacEncOpen(unsigned int sampleRate, unsigned int numChannels, unsigned int *inputSamples, unsigned int *maxOutputBytes)
{
	Encoder *enc = calloc(1, sizeof(Encoder) + FRAME_LEN * numChannels * sizeof(short));
	if (enc == NULL)
		return NULL;
	enc->sampleRate = sampleRate;
	enc->numChannels = numChannels;
	enc->conf.version = 105;
	enc->conf.aacObjectType = LOW;
	enc->conf.allowMidside = 1;
	enc->conf.quantqual = 100;
	enc->conf.outputFormat = 1; /* ADTS */
	enc->conf.inputFormat = FAAC_INPUT_32BIT;
	for (int i = 0; i < 64; i++)
		enc->conf.channel_map[i] = i;
	static VO_MEM_OPERATOR mem = { cmnMemAlloc, cmnMemFree, cmnMemSet, cmnMemCopy, cmnMemCheck, cmnMemCompare, cmnMemMove };
	VO_CODEC_INIT_USERDATA user = { VO_IMF_USERMEMOPERATOR, &mem, 0 };
	voGetAACEncAPI(&enc->api);
	if (enc->api.Init(&enc->vo, VO_AUDIO_CodingAAC, &user) != VO_ERR_NONE)
	{
		free(enc);
		return NULL;
	}
	if (!applyConfiguration(enc))
	{
		enc->api.Uninit(enc->vo);
		free(enc);
		return NULL;
	}
	*inputSamples = FRAME_LEN * numChannels;
	*maxOutputBytes = 6144 / 8 * numChannels + 7;
	return enc;
}

EXPORT faacEncConfiguration *faacEncGetCurrentConfiguration(void *hEncoder)
{
	return &((Encoder *)hEncoder)->conf;
}

/* Only AAC-LC from 16-bit samples; anything else is refused and the configuration kept. */
EXPORT int faacEncSetConfiguration(void *hEncoder, faacEncConfiguration *config)
{
	Encoder *enc = hEncoder;
	if (config->aacObjectType != LOW || config->inputFormat != FAAC_INPUT_16BIT)
		return 0;
	faacEncConfiguration old = enc->conf;
	enc->conf = *config;
	if (applyConfiguration(enc))
		return 1;
	enc->conf = old;
	return 0;
}

/* One ADTS frame of up to inputSamples samples (a short block padded with zeros); 0 for 0 samples. */
EXPORT int faacEncEncode(void *hEncoder, short *inputBuffer, unsigned int samplesInput, unsigned char *outputBuffer, unsigned int bufferSize)
{
	Encoder *enc = hEncoder;
	unsigned int frame = FRAME_LEN * enc->numChannels;
	if (samplesInput == 0)
		return 0;
	if (samplesInput > frame || enc->conf.inputFormat != FAAC_INPUT_16BIT)
		return -1;
	memcpy(enc->input, inputBuffer, samplesInput * sizeof(short));
	memset(enc->input + samplesInput, 0, (frame - samplesInput) * sizeof(short));

	VO_CODECBUFFER in = { 0 }, out = { 0 };
	VO_AUDIO_OUTPUTINFO info = { 0 };
	in.Buffer = (VO_PBYTE)enc->input;
	in.Length = frame * sizeof(short);
	out.Buffer = outputBuffer;
	out.Length = bufferSize;
	if (enc->api.SetInputData(enc->vo, &in) != VO_ERR_NONE || enc->api.GetOutputData(enc->vo, &out, &info) != VO_ERR_NONE)
		return -1;
	return (int)out.Length;
}

EXPORT int faacEncClose(void *hEncoder)
{
	Encoder *enc = hEncoder;
	enc->api.Uninit(enc->vo);
	free(enc);
	return 0;
}

/* ---- decoder ---- */

typedef struct
{
	unsigned char defObjectType;
	unsigned int defSampleRate;
	unsigned char outputFormat, downMatrix, useOldADTSFormat, dontUpSampleImplicitSBR;
} DecConfiguration;

typedef struct
{
	unsigned int bytesconsumed, samples;
	unsigned char channels, error;
	unsigned int samplerate;
	unsigned char sbr, object_type, header_type;
	unsigned char num_front_channels, num_side_channels, num_back_channels, num_lfe_channels;
	unsigned char channel_position[64];
	unsigned char ps;
} DecFrameInfo;

typedef struct
{
	NeAACDecHandle faad;
	DecConfiguration conf;
} Decoder;

static struct
{
	__typeof__(faad_Open) *Open;
	__typeof__(faad_Close) *Close;
	__typeof__(faad_GetCurrentConfiguration) *GetCurrentConfiguration;
	__typeof__(faad_SetConfiguration) *SetConfiguration;
	__typeof__(faad_Init) *Init;
	__typeof__(faad_Decode) *Decode;
} faad;

static int loadFaad(void)
{
	void *lib;
	if (faad.Decode != NULL)
		return 1;
	if ((lib = dlopen("libfaad.so.2", RTLD_NOW | RTLD_LOCAL)) == NULL)
		return 0;
	faad.Open = dlsym(lib, "NeAACDecOpen");
	faad.Close = dlsym(lib, "NeAACDecClose");
	faad.GetCurrentConfiguration = dlsym(lib, "NeAACDecGetCurrentConfiguration");
	faad.SetConfiguration = dlsym(lib, "NeAACDecSetConfiguration");
	faad.Init = dlsym(lib, "NeAACDecInit");
	faad.Decode = dlsym(lib, "NeAACDecDecode");
	return faad.Decode != NULL;
}

EXPORT void *NeAACDecOpen(void)
{
	Decoder *dec;
	if (!loadFaad() || (dec = calloc(1, sizeof(Decoder))) == NULL)
		return NULL;
	if ((dec->faad = faad.Open()) == NULL)
	{
		free(dec);
		return NULL;
	}
	return dec;
}

EXPORT void NeAACDecClose(void *hDecoder)
{
	Decoder *dec = hDecoder;
	faad.Close(dec->faad);
	free(dec);
}

EXPORT DecConfiguration *NeAACDecGetCurrentConfiguration(void *hDecoder)
{
	Decoder *dec = hDecoder;
	NeAACDecConfigurationPtr live = faad.GetCurrentConfiguration(dec->faad);
	dec->conf.defObjectType = live->defObjectType;
	dec->conf.defSampleRate = live->defSampleRate;
	dec->conf.outputFormat = live->outputFormat;
	dec->conf.downMatrix = live->downMatrix;
	dec->conf.useOldADTSFormat = live->useOldADTSFormat;
	dec->conf.dontUpSampleImplicitSBR = live->dontUpSampleImplicitSBR;
	return &dec->conf;
}

EXPORT unsigned char NeAACDecSetConfiguration(void *hDecoder, DecConfiguration *config)
{
	Decoder *dec = hDecoder;
	NeAACDecConfiguration c = *faad.GetCurrentConfiguration(dec->faad);
	c.defObjectType = config->defObjectType;
	c.defSampleRate = config->defSampleRate;
	c.outputFormat = config->outputFormat;
	c.downMatrix = config->downMatrix;
	c.useOldADTSFormat = config->useOldADTSFormat;
	unsigned char ret = faad.SetConfiguration(dec->faad, &c);
	/* faad2 does not copy this field: carry it into its live configuration */
	if (ret)
		faad.GetCurrentConfiguration(dec->faad)->dontUpSampleImplicitSBR = config->dontUpSampleImplicitSBR;
	return ret;
}

EXPORT int NeAACDecInit(void *hDecoder, unsigned char *buffer, unsigned int buffer_size, unsigned int *samplerate, unsigned char *channels)
{
	unsigned long rate = 0;
	long ret = faad.Init(((Decoder *)hDecoder)->faad, buffer, buffer_size, &rate, channels);
	*samplerate = (unsigned int)rate;
	return (int)ret;
}

EXPORT void *NeAACDecDecode(void *hDecoder, DecFrameInfo *hInfo, unsigned char *buffer, unsigned int buffer_size)
{
	NeAACDecFrameInfo info;
	memset(&info, 0, sizeof info);
	void *samples = faad.Decode(((Decoder *)hDecoder)->faad, &info, buffer, buffer_size);
	hInfo->bytesconsumed = (unsigned int)info.bytesconsumed;
	hInfo->samples = (unsigned int)info.samples;
	hInfo->channels = info.channels;
	hInfo->error = info.error;
	hInfo->samplerate = (unsigned int)info.samplerate;
	/* sbr .. ps are bytes in a row in both structs */
	memcpy(&hInfo->sbr, &info.sbr, sizeof(DecFrameInfo) - offsetof(DecFrameInfo, sbr));
	return samples;
}
