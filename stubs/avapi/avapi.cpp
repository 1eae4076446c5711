// Stand-in for the recorder SDK avapi.dll (a device SDK, Windows only): the calls EvleVo makes,
// answered from a folder that stands for the recorder's disk. Each recording there is a file
// <channel>_<yyyyMMddHHmmss>_<yyyyMMddHHmmss>.264 (start, end; recorder time, UTC) holding the
// recorder's frame stream. It draws nothing and calls no callback.
// Built by tests/EvleVo.Tests into libavapi.so beside the test binaries, with Debian's
// nlohmann-json3-dev; Mono loads it for DllImport("avapi.dll").
#include <nlohmann/json.hpp>

#include <algorithm>
#include <cstdint>
#include <cstdlib>
#include <cstring>
#include <ctime>
#include <filesystem>
#include <fstream>
#include <iterator>
#include <map>
#include <mutex>
#include <regex>
#include <set>
#include <string>
#include <vector>

namespace fs = std::filesystem;
using json = nlohmann::json;

namespace {

struct Recording {
    uint32_t channel;
    std::string start, end;  // yyyyMMddHHmmss
    std::time_t startTime, endTime;
    std::string path;
};

struct Handle {
    std::vector<std::string> disks;
    std::string day;  // yyyyMMdd, the day last searched
    uint32_t playChannels = 0;
    std::string playTime;
    bool paused = false;
    int position = 0;
    int backupState = 0;
};

std::mutex stateLock;
std::map<uint32_t, Handle> handles;
uint32_t nextHandle = 1;
int conversionState = 0;

std::time_t ParseTime(const std::string& text) {
    std::tm tm{};
    tm.tm_year = std::stoi(text.substr(0, 4)) - 1900;
    tm.tm_mon = std::stoi(text.substr(4, 2)) - 1;
    tm.tm_mday = std::stoi(text.substr(6, 2));
    tm.tm_hour = text.size() >= 14 ? std::stoi(text.substr(8, 2)) : 0;
    tm.tm_min = text.size() >= 14 ? std::stoi(text.substr(10, 2)) : 0;
    tm.tm_sec = text.size() >= 14 ? std::stoi(text.substr(12, 2)) : 0;
    return timegm(&tm);
}

std::vector<Recording> ReadRecordings(const std::vector<std::string>& folders) {
    static const std::regex name(R"(^(\d+)_(\d{14})_(\d{14})\.264$)");
    std::vector<Recording> recordings;
    for (const auto& folder : folders) {
        std::error_code error;
        if (!fs::is_directory(folder, error)) continue;
        for (const auto& entry : fs::recursive_directory_iterator(folder, error)) {
            std::smatch match;
            std::string file = entry.path().filename().string();
            if (!entry.is_regular_file() || !std::regex_match(file, match, name)) continue;
            recordings.push_back({static_cast<uint32_t>(std::stoul(match[1])), match[2], match[3],
                                  ParseTime(match[2]), ParseTime(match[3]), entry.path().string()});
        }
    }
    std::sort(recordings.begin(), recordings.end(), [](const Recording& a, const Recording& b) {
        return a.start != b.start ? a.start < b.start : a.channel < b.channel;
    });
    return recordings;
}

std::vector<Recording> RecordingsOfDay(const Handle& handle) {
    std::vector<Recording> day;
    for (const auto& recording : ReadRecordings(handle.disks))
        if (recording.start.compare(0, 8, handle.day) == 0) day.push_back(recording);
    return day;
}

// The video payloads of a recording's frame stream; fps gets the rate an I-frame carries.
std::string VideoPayloads(const std::string& path, int& fps) {
    std::ifstream in(path, std::ios::binary);
    std::string data((std::istreambuf_iterator<char>(in)), std::istreambuf_iterator<char>());
    std::string video;
    size_t at = 0;
    while (at + 12 <= data.size()) {
        auto byte = [&](size_t i) { return static_cast<unsigned char>(data[at + i]); };
        size_t length = byte(4) | byte(5) << 8 | byte(6) << 16;
        size_t extension = byte(8) | byte(9) << 8;
        if (byte(0) > 8 || data[at + 2] != 'd' || data[at + 3] != 'c' || at + 12 + extension + length > data.size()) break;
        char type = data[at + 1];
        if (type == '2' && extension > 19) fps = byte(12 + 19);
        if (type == '2' || type == '3') video.append(data, at + 12 + extension, length);
        at += 12 + extension + length;
    }
    return video;
}

std::string Quote(const std::string& text) {
    std::string quoted = "'";
    for (char c : text) quoted += c == '\'' ? std::string("'\\''") : std::string(1, c);
    return quoted + "'";
}

// Joins the video of the recordings in SD and has ffmpeg wrap it into DD/DEFFILE.
bool ConvertDirectory(const json& param) {
    fs::path source = param.at("SD").get<std::string>();
    std::string file = param.at("DEFFILE").get<std::string>();
    if (source.filename() == "record-sub") file += "_sub";
    std::vector<std::string> names;
    std::error_code error;
    if (!fs::is_directory(source, error)) return false;
    for (const auto& entry : fs::directory_iterator(source, error))
        if (entry.is_regular_file()) names.push_back(entry.path().string());
    if (names.empty()) return false;
    std::sort(names.begin(), names.end());
    int fps = 25;
    std::string video;
    for (const auto& name : names) video += VideoPayloads(name, fps);
    fs::path raw = source / "convert.h264";
    std::ofstream(raw, std::ios::binary).write(video.data(), static_cast<std::streamsize>(video.size()));
    fs::path target = fs::path(param.at("DD").get<std::string>()) / file;
    std::string command = "ffmpeg -y -loglevel error -framerate " + std::to_string(fps > 0 ? fps : 25) + " -f h264 -i " +
                          Quote(raw.string()) + " -c copy -f mp4 " + Quote(target.string()) + " < /dev/null";
    bool converted = std::system(command.c_str()) == 0;
    fs::remove(raw, error);
    return converted;
}

// Answers one command; a false return is a failure with an empty reply.
bool Run(const std::string& key, const json& param, uint32_t& handleOut, json& reply) {
    if (key == "OPENN9MDISK2") {
        std::vector<std::string> disks = param.at("DISK").get<std::vector<std::string>>();
        auto recordings = ReadRecordings(disks);
        if (recordings.empty()) return false;
        std::set<std::string> days;
        for (const auto& recording : recordings) {
            days.insert(recording.start.substr(0, 8) + "00000000");
            days.insert(recording.end.substr(0, 8) + "00000000");
        }
        handleOut = nextHandle++;
        handles[handleOut].disks = disks;
        reply["RESPONSE"]["DAY"] = days;
        return true;
    }
    if (key == "CONVERTDIR") {
        conversionState = 0;
        bool converted = ConvertDirectory(param);
        conversionState = 1;
        return converted;
    }
    auto found = handles.find(param.value(key == "CONVERTPOS" ? "HANDLE" : "HPLAY", 0u));
    if (found == handles.end()) return false;
    Handle& handle = found->second;
    if (key == "SEARCHDAY") {
        handle.day = param.at("TIME").get<std::string>().substr(0, 8);
        json channels = json::array(), starts = json::array(), ends = json::array(), files = json::array();
        for (const auto& recording : RecordingsOfDay(handle)) {
            channels.push_back(recording.channel);
            starts.push_back(recording.start);
            ends.push_back(recording.end);
            files.push_back(recording.path);
        }
        reply["RESPONSE"] = {{"FILECOUNT", channels.size()}, {"CHANNEL", channels}, {"STARTTIME", starts}, {"ENDTIME", ends}, {"FILENAME", files}};
        return true;
    }
    if (key == "PLAYSTART") {
        uint32_t channels = param.value("CHANNEL", 0u);
        if (channels == 0) return false;
        handle.playChannels = channels;
        handle.playTime = param.value("TIME", std::string());
        handle.paused = false;
        reply["RESPONSE"]["ERRORCODE"] = 0;
        return true;
    }
    if (key == "BACKUP") {
        handle.backupState = 0;
        std::time_t day = ParseTime(handle.day);
        std::time_t from = day + static_cast<std::time_t>(param.at("STARTSEC").get<double>());
        std::time_t to = day + static_cast<std::time_t>(param.at("ENDSEC").get<double>());
        if (to < from) to += 24 * 3600;
        uint32_t mask = param.at("CHANNEL").get<uint32_t>();
        fs::path target = fs::path(param.at("DIR").get<std::string>()) / "record";
        fs::create_directories(target);
        for (const auto& recording : RecordingsOfDay(handle))
            if ((mask >> recording.channel & 1) && recording.startTime <= to && recording.endTime >= from)
                fs::copy_file(recording.path, target / fs::path(recording.path).filename(), fs::copy_options::overwrite_existing);
        handle.backupState = 1;
        return true;
    }
    if (key == "GETPROGRESS") {
        reply["RESPONSE"]["STATE"] = handle.backupState;
        return true;
    }
    if (key == "CONVERTPOS") {
        reply["RESPONSE"]["STATE"] = conversionState;
        return true;
    }
    if (key == "MAKEDATAFILE") {
        fs::path folder = param.at("PATH").get<std::string>();
        fs::create_directories(folder);
        std::ofstream out(folder / ("blackbox_" + handle.day + ".csv"));
        out << "channel,start,end,file\n";
        for (const auto& recording : RecordingsOfDay(handle))
            out << recording.channel << ',' << recording.start << ',' << recording.end << ',' << recording.path << '\n';
        return static_cast<bool>(out);
    }
    return false;
}

}  // namespace

extern "C" {

uint32_t NAV_JsonCommand(const char* command, uint32_t* pulRet, char* buffer, int length) {
    if (buffer && length > 0) buffer[0] = '\0';
    std::lock_guard<std::mutex> lock(stateLock);
    try {
        json request = json::parse(command);
        json reply = json::object();
        uint32_t handle = 0;
        if (!Run(request.at("KEY").get<std::string>(), request.value("PARAM", json::object()), handle, reply)) return 1;
        if (pulRet) *pulRet = handle;
        std::string text = reply.empty() ? std::string() : reply.dump();
        if (buffer && length > 0) {
            size_t count = std::min(text.size(), static_cast<size_t>(length - 1));
            std::memcpy(buffer, text.data(), count);
            buffer[count] = '\0';
        }
        return 0;
    } catch (const std::exception&) {
        return 1;
    }
}

intptr_t NAV_Pause(intptr_t play, int pause) {
    std::lock_guard<std::mutex> lock(stateLock);
    auto found = handles.find(static_cast<uint32_t>(play));
    if (found == handles.end()) return -1;
    found->second.paused = pause != 0;
    return 0;
}

int64_t NAV_Seek(intptr_t play, int second) {
    std::lock_guard<std::mutex> lock(stateLock);
    auto found = handles.find(static_cast<uint32_t>(play));
    if (found == handles.end()) return -1;
    found->second.position = second;
    return 0;
}

intptr_t NAV_Close(intptr_t play) {
    std::lock_guard<std::mutex> lock(stateLock);
    return handles.erase(static_cast<uint32_t>(play)) == 1 ? 0 : -1;
}

}
